namespace LanviTec.Server.Medya;

/// <summary>Kod = HTTP durum kodu (varsayılan 400).</summary>
public sealed class ListeHatasi(string mesaj, int kod = 400) : Exception(mesaj)
{
    /// <summary>
    /// Used as the HTTP status of the response; defaults to 400.
    /// </summary>
    public int Kod { get; } = kod;
}
