/*
 * KjListe holds a named list of KjListeGirdisi entries with a Surum counter. Each entry names a
 * SablonId and carries string pairs in Veri.
 */
using System.Text.Json;

namespace LanviTec.Server.Kj;

public sealed class KjListe
{
    public string Id { get; set; } = "";
    public string Ad { get; set; } = "";
    /// <summary>
    /// DateTime.Now gives local time, taken when the object is constructed.
    /// </summary>
    public DateTime Guncellendi { get; set; } = DateTime.Now;
    public string Guncelleyen { get; set; } = "";
    public long Surum { get; set; }
    public List<KjListeGirdisi> Girdiler { get; set; } = [];
}

public sealed class KjListeGirdisi
{
    public string Id { get; set; } = "";
    public string SablonId { get; set; } = "";
    public string Ad { get; set; } = "";
    public Dictionary<string, string> Veri { get; set; } = [];
}
