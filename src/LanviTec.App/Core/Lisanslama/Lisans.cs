/*
 * Holds the product's single licensing engine, a LisansMotoru created lazily on first use. It is
 * set up with the product id, data root, a registry path that is left out for test instances, the
 * assembly version, server address, public key, log and message callbacks, and a callback that
 * reports the backup role. The public members forward to that engine. Gecerli turns its raw fields
 * into a Bilgi record with local dates. Because any first access builds the engine, AppPaths and
 * the runtime environment must be ready by then.
 */
using System.Text.Json;
using Selvabex.Lisanslama;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Runtime;
using LanviTec.App.Helpers;

namespace LanviTec.App.Core.Lisanslama;

/// <summary>
/// Ürün ile Selvabex.Lisanslama arasındaki tek temas noktası. Lisanslama
/// projesi hiçbir ürüne bağımlı değildir; her şey buradan girer.
/// <para/>
/// Burada yalnız sunucunun açık imza anahtarı (gizli değil) ve ürün
/// kimliği bulunur; özel anahtar sunucu tarafındadır.
/// </summary>
public static class Lisans
{
    /// <summary>30 gün.</summary>
    public const int DenemeGun = 30;

    public const string Urun = "playout";
    /// <summary>
    /// Both dates are local times made from Unix seconds; LisansBitis is null when the engine gives
    /// zero or a negative value.
    /// </summary>
    public sealed record Bilgi(string Anahtar, string Sahip, DateTime BelirtecBitis, DateTime? LisansBitis);

    // -------------------------------------------------------------
    //  Bağlamak için değiştirilecek yerler
    // -------------------------------------------------------------

    private const string VarsayilanAdres = "https://lisans-sunucu.example/lisans/api.php";

    private static string Adres => VarsayilanAdres;

    // Sunucunun AÇIK anahtarı (secp256r1). Özel anahtar sunucuda kalır, buraya gelmez.
    private const string AcikAnahtar =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEdj4WOBfb+BRIU4lffRBJMpch8Vwb\r\n" +
        "6rTB6bxa6yP3YD5AAdWToAxiN5YGy5YTj7LVGdHqeSY12mGIP+FyhW75QA==\r\n" +
        "-----END PUBLIC KEY-----";

    private static string AcikAnahtarPem => AcikAnahtar;

    // -------------------------------------------------------------
    //  Yardımcılar
    // -------------------------------------------------------------

    private static DonanimIzleri? TestIzleri => null;

    /// <summary>
    /// A test instance passes a null KayitYolu to the engine, so it gets no registry path.
    /// </summary>
    private static bool TestKopyasi => RuntimeEnvironment.IsTestInstance;

    /// <summary>
    /// Ayarlardaki yedeklilik rolü "yedek" ise bu kopya yedek istemci sayılır;
    /// rol doğrudan ayar dosyasından okunur.
    /// </summary>
    private static bool YedekRoluMu()
    {
        try
        {
            // The settings file is read directly on each call. A missing file, bad JSON, a missing
            // Redundancy or Role property, or a non-string Role all give false.
            using var j = JsonDocument.Parse(File.ReadAllText(AppPaths.SettingsFile));
            return j.RootElement.TryGetProperty("Redundancy", out var r) &&
                   r.TryGetProperty("Role", out var role) && role.GetString() == "yedek";
        }
        catch { return false; }
    }

    public static bool YedekLisans => M.YedekLisans;

    /// <summary>
    /// Lazy's default thread-safe mode builds the engine only once, even on a concurrent first
    /// access. Surum takes the first three parts of the assembly version, or "0.0.0" when there is
    /// none.
    /// </summary>
    private static readonly Lazy<LisansMotoru> _motor = new(() => new(new()
    {
        Urun = Urun,
        Onek = "SelvabexPlayout",
        VeriKoku = AppPaths.ProgramDataRoot,
        KayitYolu = TestKopyasi ? null : @"Software\LanviTec",
        YerelKlasor = "SelvabexPlayout",
        Surum = typeof(Lisans).Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
        Adres = Adres,
        AcikAnahtar = AcikAnahtarPem,
        Gunluk = m => AppLog.Info(m),
        BosYanit = () => "Boş yanıt",
        ImzaHatasi = () => "Sunucu imzası doğrulanamadı.",
        TestIzleri = TestIzleri,
        YedekIstegi = YedekRoluMu,
    }));

    private static LisansMotoru M => _motor.Value;

    public static LisansDurumu Durum => M.Durum;
    public static DenemeEngeli Engel => M.Engel;
    public static Bilgi? Gecerli
    {
        get
        {
            var b = M.Gecerli;
            // A new Bilgi is built on each read from the engine's current value, and it is null
            // whenever the engine reports none.
            return b == null ? null : new Bilgi(b.a, b.o, Tarih(b.b), Bitis(b.lb));
        }
    }
    public static int DenemeKalanGun => M.DenemeKalanGun;
    public static string BilgisayarAdi => M.BilgisayarAdi;
    public static string MakineKimligi => M.MakineKimligi;
    public static string KayitliAnahtar => M.KayitliAnahtar;
    public static DateTime? GuncellemeBitis => M.GuncellemeBitis;
    public static bool GuncellemeHakkiVar => M.GuncellemeHakkiVar;

    // -------------------------------------------------------------
    //  Akış
    // -------------------------------------------------------------

    public static void Yukle() => M.Yukle();

    public static Task AcilisAsync(bool herAcilista = false) => M.AcilisAsync(herAcilista);

    public static Task<LisansSonucu> EtkinlestirAsync(string anahtar) => M.EtkinlestirAsync(anahtar);

    public static Task<string?> YenileAsync(bool zorla = false) => M.YenileAsync(zorla);

    public static Task DenemeyiEsitleAsync() => M.DenemeyiEsitleAsync();

    public static Task<LisansSonucu> BirakAsync() => M.BirakAsync();

    private static DateTime Tarih(long t) => DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime;
    /// <summary>
    /// Zero and negative values mean there is no expiry date, so they give null instead of a
    /// converted time.
    /// </summary>
    private static DateTime? Bitis(long t) => t <= 0 ? (DateTime?)null : Tarih(t);
}
