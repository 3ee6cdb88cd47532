/*
 * Caches status and list replies from PlayoutKanali behind one lock, so concurrent callers share a
 * reply. The list cache is tied to the listeSurumu value from a fresh status reply.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviTec.App.Core.Remote;

namespace LanviTec.Server.Altyapi;

/// <summary>
/// Durum ve liste cevaplarını kısa süre saklar; böylece birden fazla istemci
/// aynı cevabı paylaşır ve playout kanalı tıkanmaz. Durum 450 ms, liste ise
/// sürümü değişmedikçe en çok 30 saniye geçerlidir.
/// </summary>
public sealed class YayinDurumOnbellegi
{
    readonly PlayoutKanali _kanal;
    (DateTime Zaman, ControlResponse Cevap)? _durum;
    (long Surum, DateTime Zaman, ControlResponse Cevap)? _liste;
    /// <summary>
    /// One lock for both caches; waiting callers then find the new entry.
    /// </summary>
    readonly SemaphoreSlim _kilit = new(1, 1);

    public YayinDurumOnbellegi(PlayoutKanali kanal) => _kanal = kanal;

    public async Task<ControlResponse> DurumAsync(CancellationToken iptal = default)
    {
        await _kilit.WaitAsync(iptal);
        try
        {
            // Within 450 ms any stored status is returned, even a failed one.
            if (_durum is { } son && DateTime.UtcNow - son.Zaman < TimeSpan.FromMilliseconds(450))
                return son.Cevap;
            var cevap = await _kanal.GonderAsync("durum", null, "", "",
                TimeSpan.FromSeconds(5), iptal);
            _durum = (DateTime.UtcNow, cevap);
            return cevap;
        }
        finally { _kilit.Release(); }
    }

    public async Task<ControlResponse> ListeAsync(CancellationToken iptal = default)
    {
        var durum = await DurumAsync(iptal);
        // A failed status or a missing field gives -1, which turns the list cache off.
        long surum = durum.Ok ? durum.Veri?["listeSurumu"]?.GetValue<long>() ?? -1 : -1;
        // DurumAsync has already released the lock, so it is taken again here.
        await _kilit.WaitAsync(iptal);
        try
        {
            if (_liste is { } son && son.Surum == surum && surum >= 0
                && DateTime.UtcNow - son.Zaman < TimeSpan.FromSeconds(30))
                return son.Cevap;
            var cevap = await _kanal.GonderAsync("liste", null, "", "",
                TimeSpan.FromSeconds(10), iptal);
            // Only successful lists are cached.
            if (cevap.Ok) _liste = (surum, DateTime.UtcNow, cevap);
            return cevap;
        }
        finally { _kilit.Release(); }
    }

    public void Gecersiz()
    {
        // Clears both caches without the lock; the next calls ask the playout again.
        _durum = null;
        _liste = null;
    }

    public static JsonNode? Veri(ControlResponse c) => c.Ok ? c.Veri : null;
}
