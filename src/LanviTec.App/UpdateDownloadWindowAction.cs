namespace LanviTec.App;

/// <summary>Güncelleme indirme penceresinin sonucu.</summary>
public enum UpdateDownloadWindowAction
{
    /// <summary>
    /// None is the zero value and stays distinct from an explicit Cancelled.
    /// </summary>
    None,
    Cancelled,
    InstallLater,
    InstallNow,
}
