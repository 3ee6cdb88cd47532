/*
 * Plain data classes for a template, holding its size, author and time stamps, settings with guide
 * lines, timing and layers, plus keyframe and guide records; they carry defaults only and no
 * logic.
 */
namespace LanviTec.Server.Kj;

public sealed class KjSablon
{
    public long Surum { get; set; }
    public string Id { get; set; } = "";
    public string Ad { get; set; } = "Yeni Şablon";
    public string Kategori { get; set; } = "Diğer";
    /// <summary>
    /// New templates default to a 1920×1080 canvas.
    /// </summary>
    public int Genislik { get; set; } = 1920;
    public int Yukseklik { get; set; } = 1080;
    /// <summary>
    /// Both time stamps default to local time when the object is created.
    /// </summary>
    public DateTime Olusturuldu { get; set; } = DateTime.Now;
    public DateTime Guncellendi { get; set; } = DateTime.Now;
    public string Olusturan { get; set; } = "";
    public string Guncelleyen { get; set; } = "";
    public KjSablonAyarlari Ayarlar { get; set; } = new();
    public KjZaman Zaman { get; set; } = new();
    public List<KjKatman> Katmanlar { get; set; } = new();
}

public sealed class KjZaman
{
    /// <summary>
    /// Timing defaults to 25 frames per second.
    /// </summary>
    public int Fps { get; set; } = 25;
    public double Durus { get; set; } = -1;
}

public sealed class KjAnahtarKare
{
    public double T { get; set; }
    public double V { get; set; }
    public double[]? B { get; set; }
    public string E { get; set; } = "dogrusal";
}

public sealed class KjSablonAyarlari
{
    public bool KilavuzKilitli { get; set; }
    public string Yayindayken { get; set; } = "cik-gir";
    public string Zemin { get; set; } = "dama";
    public List<KjKilavuz> Kilavuzlar { get; set; } = new();
}

public sealed class KjKilavuz
{
    public double Konum { get; set; }
    /// <summary>
    /// Guides default to the "x" direction.
    /// </summary>
    public string Yon { get; set; } = "x";
}
