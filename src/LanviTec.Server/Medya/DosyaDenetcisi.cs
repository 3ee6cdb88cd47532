using System.Collections.Concurrent;

namespace LanviTec.Server.Medya;

/// <summary>
/// «Dosyalar erişilebilir mi» köprüsü — erişilemeyen/uyuyan bir sürücü çağıranı BEKLETMESİN.
///
/// Düzen:
/// • Çağıran HİÇ beklemiyor — önbellekte olan sonuç dönüyor, olmayan «bilinmiyor» (null).
/// • Arka planda AYRI görev (Task.Run) paralel denetliyor, önbellek doluyor.
/// • Her denetim 5 sn zaman aşımı altında; takılan denetim sonucu «yok» sayılıyor.
/// </summary>
public sealed class DosyaDenetcisi
{
    // Bu süre geçince bir sonraki çağrıda tam tarama yapılıyor.
    private static readonly TimeSpan Gecerlilik = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Keys compare case-insensitively, so paths differing only in letter case share one cached
    /// result.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _sonuc = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// 1 while a background scan runs, 0 otherwise; only changed through Interlocked.
    /// </summary>
    private int _calisiyor;
    private DateTime _sonTarama = DateTime.MinValue;

    /// <summary>Şu anda arka planda bir tarama sürüyor mu?</summary>
    public bool Taraniyor => Volatile.Read(ref _calisiyor) == 1;

    /// <summary>Önbellekte sonuç varsa döndürür; yoksa (henüz denetlenmedi) null.</summary>
    public bool? VarMi(string yol)
        => _sonuc.TryGetValue(yol, out var v) ? v : null;

    /// <summary>Henüz önbelleklenmemiş yolları (süre dolduysa hepsini) arka planda denetlemeyi başlatır —
    /// önceki tarama bitmemişse bu çağrıdan sessizce vazgeçer.</summary>
    public void GerekirseBaslat(IEnumerable<string> yollar)
    {
        // MinValue makes the first call always a full scan.
        var tamTarama = DateTime.UtcNow - _sonTarama >= Gecerlilik;
        var dizi = tamTarama
            ? yollar.ToArray()
            : yollar.Where(y => !_sonuc.ContainsKey(y)).ToArray();
        // Nothing new to check, so no scan is started and the flag stays untouched.
        if (dizi.Length == 0)
        {
            return;
        }
        // Bitmemiş bir tarama varsa bu yeni çağrıyı SESSİZCE DÜŞÜR — arka plan taramaları birikmesin.
        if (Interlocked.CompareExchange(ref _calisiyor, 1, 0) != 0)
        {
            return;
        }
        // Fire-and-forget: the caller returns at once and results appear in the cache later.
        _ = Task.Run(async () =>
        {
            try
            {
                // sürücü/klasör BİR KERE denetlenir — her dosya yolu için ayrı ayrı değil
                var klasorler = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                // At most 8 checks run at once, so a slow drive ties up eight workers, not one per
                // file.
                await Parallel.ForEachAsync(dizi, new ParallelOptions { MaxDegreeOfParallelism = 8 }, async (yol, _) =>
                {
                    _sonuc[yol] = await DenetleAsync(yol, klasorler);
                });
            }
            finally
            {
                // Only a full scan resets the ten-minute clock; partial scans leave it as is, so
                // expiry still triggers a rescan.
                if (tamTarama)
                {
                    _sonTarama = DateTime.UtcNow;
                }
                // Cleared in finally so a failed scan never blocks every later call.
                Interlocked.Exchange(ref _calisiyor, 0);
            }
        });
    }

    /// <summary>TEK dosya için boyut+tarih — 3 s üst sınır; aşılırsa «yok» sayılır, donma YOK.</summary>
    public async Task<(bool Var, long? Boyut, DateTime? Tarih)> AyrintiAsync(string yol)
    {
        try
        {
            var sorgu = Task.Run(() =>
            {
                var fi = new FileInfo(yol);
                return fi.Exists
                    ? (true, (long?)fi.Length, (DateTime?)fi.LastWriteTime)
                    : (false, (long?)null, (DateTime?)null);
            });
            // After 3 s the wait throws and we return "missing", but the file query may still run
            // in the background.
            var sonuc = await sorgu.WaitAsync(TimeSpan.FromSeconds(3));
            // Also refreshes the shared cache, so VarMi sees this answer too.
            _sonuc[yol] = sonuc.Item1;
            return sonuc;
        }
        catch
        {
            return (false, null, null);
        }
    }

    private static async Task<bool> DenetleAsync(string yol, ConcurrentDictionary<string, bool> klasorler)
    {
        try
        {
            var klasor = Path.GetDirectoryName(yol);
            if (string.IsNullOrEmpty(klasor))
            {
                return false;
            }
            if (!klasorler.TryGetValue(klasor, out var klasorVar))
            {
                // Folder result is cached per scan, so on a dead drive only the first file per
                // folder waits up to 5 s.
                klasorVar = await Task.Run(() => Directory.Exists(klasor)).WaitAsync(TimeSpan.FromSeconds(5));
                klasorler[klasor] = klasorVar;
            }
            if (!klasorVar)
            {
                return false; // sürücü/klasör yoksa dosya da yok — dosya başına bekleme YOK
            }
            return await Task.Run(() => File.Exists(yol)).WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch
        {
            return false;
        }
    }
}
