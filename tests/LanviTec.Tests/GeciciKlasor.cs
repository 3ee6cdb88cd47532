namespace LanviTec.Tests;

/// <summary>Geçici klasörde yeni bir alt klasör (ör. bir veri kökü); Dispose onu içeriğiyle siler.</summary>
sealed class GeciciKlasor(string onek = "lanvitec-test-") : IDisposable
{
    public string Yol { get; } = Directory.CreateTempSubdirectory(onek).FullName;

    public void Dispose()
    {
        try { Directory.Delete(Yol, true); } catch { }
    }
}
