/*
 * Data shapes for recorder plans: each plan holds its days, start and end times as text, and a
 * source, and the document type wraps the list.
 */
namespace LanviTec.App.Core.Playout;

/// <summary>Kaydedici planı: hangi günlerde, hangi saatler arasında, hangi kaynağın kaydedileceği.</summary>
public sealed class KayitPlani
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Ad { get; set; } = "";
    public bool Acik { get; set; } = true;

    public List<int> Gunler { get; set; } = [];
    /// <summary>"SS:dd:ss".</summary>
    public string Baslangic { get; set; } = "20:00:00";
    public string Bitis { get; set; } = "21:00:00";
    public string Kaynak { get; set; } = "program";
}

public sealed class KayitPlaniBelgesi
{
    public List<KayitPlani> Planlar { get; set; } = [];
}
