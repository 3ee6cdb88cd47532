namespace LanviTec.App;

/// <summary>Yeni sürüm bulunduğunda kullanıcının seçtiği aksiyon.</summary>
public enum UpdateAvailableAction
{
    /// <summary>
    /// None is the zero value, so an unset result means no action chosen.
    /// </summary>
    None,
    Download,
    RemindLater,
    SkipVersion,
}
