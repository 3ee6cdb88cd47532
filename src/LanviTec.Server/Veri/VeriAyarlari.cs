/*
 * Mutable settings holders, a string and a HaberKaynagi list, plus an exception type that carries
 * only a message.
 */
namespace LanviTec.Server.Veri;

public sealed class VeriAyarlari
{
    public string MetnoIletisim { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so it is not null unless a caller assigns null.
    /// </summary>
    public List<HaberKaynagi> HaberKaynaklari { get; set; } = new();
}

public sealed class HaberKaynagi
{
    public string Ad { get; set; } = "";
    public string Adres { get; set; } = "";
}

public sealed class VeriHatasi(string mesaj) : Exception(mesaj);
