/*
 * Counts failed logins separately per account name and per client IP, and locks a key for
 * KilitSuresi once its count reaches EnFazlaDeneme. State lives only in a concurrent dictionary.
 * Callers check Kilitli before trying a password, then call Hatali on failure and Basarili on
 * success. The injectable clock lets tests drive the time rules.
 */
using System.Collections.Concurrent;

namespace LanviTec.Server.Guvenlik;

/// <summary>Art arda başarısız giriş denemelerini takip edip kısa süre kilitler. Hesap adına ve istemci IP'sine
/// göre ayrı sayaçlar tutulur; kayıtlar yalnız bellekte yaşar.</summary>
public sealed class GirisKilidi
{
    public const int EnFazlaDeneme = 5;
    public static readonly TimeSpan KilitSuresi = TimeSpan.FromMinutes(5);

    private readonly ConcurrentDictionary<string, (int Sayi, DateTime Ilk, DateTime? KilitBitis)> _kayit = new();
    private readonly Func<DateTime> _saat;

    public GirisKilidi(Func<DateTime>? saat = null) => _saat = saat ?? (() => DateTime.UtcNow);

    private static IEnumerable<string> Anahtarlar(string ad, string ip) => new[] { "k:" + ad, "ip:" + ip };

    public TimeSpan? Kilitli(string ad, string ip)
    {
        var simdi = _saat();
        TimeSpan? en = null;
        // Both keys are checked and the longer remaining lock wins, so a locked IP blocks every
        // account name tried from it.
        foreach (var a in Anahtarlar(ad, ip))
            if (_kayit.TryGetValue(a, out var k) && k.KilitBitis is { } b && b > simdi)
            {
                var kalan = b - simdi;
                if (en is null || kalan > en) en = kalan;
            }
        return en;
    }

    public void Hatali(string ad, string ip)
    {
        var simdi = _saat();
        foreach (var a in Anahtarlar(ad, ip))
            _kayit.AddOrUpdate(a,
                _ => (1, simdi, (DateTime?)null),
                (_, k) =>
                {
                    // Eski sayaç: kilit yokken 15 dakikadan eskiyse ya da kilit süresi bitmişse sıfırdan.
                    if ((k.KilitBitis is { } b && b <= simdi) || (k.KilitBitis is null && simdi - k.Ilk > TimeSpan.FromMinutes(15))) k = (0, simdi, null);
                    // Example: failures at minutes 0 to 4 give counts 1 to 5, and the fifth sets
                    // KilitBitis to minute 9. Each further failure before then extends the lock by
                    // another five minutes.
                    var n = k.Sayi + 1;
                    return (n, k.Ilk, n >= EnFazlaDeneme ? simdi + KilitSuresi : (DateTime?)null);
                });
    }

    public void Basarili(string ad, string ip)
    {
        _kayit.TryRemove("k:" + ad, out _);
        _kayit.TryRemove("ip:" + ip, out _);
    }
}
