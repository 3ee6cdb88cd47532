using System.Globalization;
using System.IO;
using System.Text.Json;

namespace LanviTec.App.Core.Playout;

/// <summary>Haftalık bir liste çağırma kaydı.</summary>
public sealed class TakvimKaydi
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Ad { get; set; } = "";
    public bool Acik { get; set; } = true;
    /// <summary>ISO hafta günü: 1=Pzt … 7=Paz.</summary>
    public List<int> Gunler { get; set; } = new();
    /// <summary>"19:00:00" biçiminde yerel saat.</summary>
    public string Saat { get; set; } = "20:00:00";
    /// <summary>Kayıtlı playlist dosya adı.</summary>
    public string Liste { get; set; } = "";
    /// <summary>Başlama kipi: kesin · yumusak.</summary>
    public string Kip { get; set; } = "kesin";
    /// <summary>degistir: çalanın yerine · ekle: sıranın sonuna.</summary>
    public string Davranis { get; set; } = "degistir";
    /// <summary>Olaydan kaç dakika önce uygulanacağı (1-120).</summary>
    public int OnceDakika { get; set; } = 10;
}

public sealed class TakvimBelgesi
{
    public List<TakvimKaydi> Kayitlar { get; set; } = new();
}

/// <summary>
/// Haftalık takvim: kayıtlı listeleri seçilen günlerde, seçilen saatte uygular.
/// </summary>
public static class WeeklySchedule
{
    public const string DosyaAdi = "takvim.json";
    public const string UygulananDosyaAdi = "takvim-uygulanan.json";
    public const int EnCokKayit = 200;

    /// <summary>Kabul edilen biçimler: "hh\:mm\:ss","h\:mm\:ss","hh\:mm","h\:mm"; bir günden kısa olmalı.</summary>
    public static TimeSpan? SaatCoz(string s) =>
        TimeSpan.TryParseExact((s ?? "").Trim(), new[] { "hh\\:mm\\:ss", "h\\:mm\\:ss", "hh\\:mm", "h\\:mm" },
            CultureInfo.InvariantCulture, out var t) && t < TimeSpan.FromDays(1) ? t : null;

    /// <summary>
    /// Maps DayOfWeek (Sunday = 0) to ISO numbering: Monday 1 … Sunday 7.
    /// </summary>
    private static int IsoGun(DateTime d) => d.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek;

    /// <summary>
    /// Kaydın, şu andan bir dakika öncesinden itibaren ilk olayı (dünden başlayıp sekiz gün ileri bakılır); yoksa null.
    /// </summary>
    public static DateTime? SonrakiOlay(TakvimKaydi k, DateTime simdi)
    {
        if (SaatCoz(k.Saat) is not TimeSpan saat || k.Gunler == null || k.Gunler.Count == 0) return null;
        // Looking back one day with the one-minute grace keeps an event that just started at
        // midnight; nine days covers every weekday at least once.
        for (int g = -1; g <= 7; g++)
        {
            var gun = simdi.Date.AddDays(g);
            var olay = gun + saat;
            // Events up to one minute in the past still count, so a check that runs a few seconds
            // late does not skip to next week.
            if (olay >= simdi.AddMinutes(-1) && k.Gunler.Contains(IsoGun(gun))) return olay;
        }
        return null;
    }

    /// <summary>Açık kayıtların önümüzdeki <paramref name="gun"/> gün içindeki olayları, zamana göre sıralı.</summary>
    public static List<(TakvimKaydi Kayit, DateTime Olay)> Olaylar(TakvimBelgesi d, DateTime simdi, int gun)
    {
        var sonuc = new List<(TakvimKaydi, DateTime)>();
        foreach (var k in d.Kayitlar.Where(x => x.Acik))
        {
            if (SaatCoz(k.Saat) is not TimeSpan saat) continue;
            // Day i = 0 is today; an event on the day before is never listed, unlike in
            // SonrakiOlay.
            for (int i = 0; i < gun; i++)
            {
                var g = simdi.Date.AddDays(i);
                var olay = g + saat;
                if (k.Gunler.Contains(IsoGun(g)) && olay >= simdi.AddMinutes(-1)) sonuc.Add((k, olay));
            }
        }
        return sonuc.OrderBy(x => x.Item2).ToList();
    }

    /// <summary>
    /// Şimdi uygulanması gereken kayıtlar: olay hazırlık süresi içinde ve bu olay için
    /// daha önce uygulanmamış.
    /// </summary>
    public static List<(TakvimKaydi Kayit, DateTime Olay)> Uygulanacaklar(
        TakvimBelgesi d, IReadOnlyDictionary<string, DateTime> uygulanan, DateTime simdi)
    {
        var sonuc = new List<(TakvimKaydi, DateTime)>();
        foreach (var k in d.Kayitlar.Where(x => x.Acik && !string.IsNullOrWhiteSpace(x.Liste)))
        {
            if (SonrakiOlay(k, simdi) is not DateTime olay) continue;
            // An out-of-range OnceDakika is clamped instead of rejected: 0 acts as 1, 500 as 120.
            if ((olay - simdi).TotalMinutes > Math.Clamp(k.OnceDakika, 1, 120)) continue;
            // The event time stored per Id stops it being applied twice; a later event from the
            // same rule is still applied.
            if (uygulanan.TryGetValue(k.Id, out var son) && son >= olay) continue;
            sonuc.Add((k, olay));
        }
        return sonuc.OrderBy(x => x.Item2).ToList();
    }

    public static string? Dogrula(TakvimKaydi k, Func<string, bool> listeVar)
    {
        if (string.IsNullOrWhiteSpace(k.Ad) || k.Ad.Length > 80) return "Ad 1-80 karakter olmalı.";
        if (k.Gunler == null || k.Gunler.Count == 0 || k.Gunler.Any(g => g < 1 || g > 7)) return "En az bir gün seçin.";
        if (SaatCoz(k.Saat) == null) return "Saat anlaşılamadı (ör. 19:00 ya da 19:00:00).";
        // Rejecting invalid file-name characters stops the list name being read as a path before
        // listeVar is called.
        if (string.IsNullOrWhiteSpace(k.Liste) || k.Liste.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || !listeVar(k.Liste)) return "Kayıtlı liste bulunamadı.";
        if (k.Kip is not ("kesin" or "yumusak")) return "Başlama kipi geçersiz.";
        if (k.Davranis is not ("degistir" or "ekle")) return "Davranış geçersiz.";
        if (k.OnceDakika is < 1 or > 120) return "Hazırlık süresi 1-120 dakika olmalı.";
        return null;
    }

    public static TakvimBelgesi Oku(string yol)
    {
        // A missing file gives an empty document; an existing file that cannot be read or parsed
        // raises the error so its entries are not overwritten by the next save.
        try { if (File.Exists(yol)) return JsonSerializer.Deserialize<TakvimBelgesi>(File.ReadAllText(yol), Json) ?? new(); }
        catch when (!File.Exists(yol)) { }
        return new();
    }

    public static void Yaz(string yol, TakvimBelgesi d) => AtomikYaz(yol, JsonSerializer.Serialize(d, Json));

    public static Dictionary<string, DateTime> UygulananOku(string yol)
    {
        try { if (File.Exists(yol)) return JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(yol)) ?? new(); }
        catch { }
        return new();
    }
    public static void UygulananYaz(string yol, Dictionary<string, DateTime> d) => AtomikYaz(yol, JsonSerializer.Serialize(d, Json));

    /// <summary>
    /// Önce yan dosya, sonra taşıma — yazma yarıda kalırsa asıl dosya bozulmaz.
    /// </summary>
    private static void AtomikYaz(string yol, string metin)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
        var tmp = yol + ".yaziliyor";
        File.WriteAllText(tmp, metin);
        // Move with overwrite replaces the target in one step, so readers see either the old or
        // the new content.
        File.Move(tmp, yol, overwrite: true);
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
}

/// <summary>
/// Haftalık kayıt planı (dosya <c>kayit-plani.json</c>): seçilen günlerde başlangıç ile bitiş
/// arasındaki pencere.
/// </summary>
public sealed class KayitPlani
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Ad { get; set; } = "";
    public bool Acik { get; set; } = true;
    /// <summary>ISO hafta günü: 1=Pzt … 7=Paz. 1-7 dışı geçersiz.</summary>
    public List<int> Gunler { get; set; } = new();
    /// <summary>"20:00:00" biçiminde YEREL saat.</summary>
    public string Baslangic { get; set; } = "20:00:00";
    public string Bitis { get; set; } = "21:00:00";
    /// <summary>Kaynak: program · temiz.</summary>
    public string Kaynak { get; set; } = "program";
}

public sealed class KayitPlaniBelgesi
{
    public List<KayitPlani> Planlar { get; set; } = new();
}

public static class RecordingPlan
{
    public const string DosyaAdi = "kayit-plani.json";
    public const int EnCokPlan = 100;

    private static int IsoGun(DateTime d) => d.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek;

    /// <summary>
    /// Şu an içinde bulunulan pencere. Bitiş başlangıçtan önceyse pencere gece yarısını aşar ve
    /// ertesi gün biter; bu yüzden önceki günün planına da bakılır.
    /// </summary>
    public static (DateTime Bas, DateTime Bit)? AktifPencere(KayitPlani p, DateTime simdi)
    {
        if (!p.Acik) return null;
        var bas = WeeklySchedule.SaatCoz(p.Baslangic);
        var bit = WeeklySchedule.SaatCoz(p.Bitis);
        // Equal start and end would give an empty or a 24-hour window; neither is treated as
        // active.
        if (bas == null || bit == null || bas == bit) return null;
        // g = 1 checks yesterday's plan, whose window may run past midnight into today.
        for (int g = 0; g <= 1; g++)
        {
            var gun = simdi.Date.AddDays(-g);
            if (!p.Gunler.Contains(IsoGun(gun))) continue;
            var pencereBas = gun + bas.Value;
            // If the end is before the start, the window ends on the next day: 22:00–02:00 on
            // Monday covers until Tuesday 02:00.
            var pencereBit = (bit.Value > bas.Value ? gun : gun.AddDays(1)) + bit.Value;
            // The start is inclusive and the end exclusive, so back-to-back plans do not overlap.
            if (simdi >= pencereBas && simdi < pencereBit) return (pencereBas, pencereBit);
        }
        return null;
    }

    public static string? Dogrula(KayitPlani p)
    {
        // The name must be usable as a file name as well as a label.
        if (string.IsNullOrWhiteSpace(p.Ad) || p.Ad.Length > 60 || p.Ad.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return "Ad 1-60 karakter olmalı, dosya adında kullanılamayan karakter içermemeli.";
        if (p.Gunler == null || p.Gunler.Count == 0 || p.Gunler.Any(g => g < 1 || g > 7)) return "En az bir gün seçin.";
        if (WeeklySchedule.SaatCoz(p.Baslangic) == null || WeeklySchedule.SaatCoz(p.Bitis) == null) return "Saat anlaşılamadı (ör. 19:00 ya da 19:00:00).";
        if (WeeklySchedule.SaatCoz(p.Baslangic) == WeeklySchedule.SaatCoz(p.Bitis)) return "Başlangıç ve bitiş aynı olamaz.";
        if (p.Kaynak is not ("program" or "temiz")) return "Kaynak geçersiz.";
        return null;
    }

    public static KayitPlaniBelgesi Oku(string yol)
    {
        try { if (File.Exists(yol)) return System.Text.Json.JsonSerializer.Deserialize<KayitPlaniBelgesi>(File.ReadAllText(yol), Json) ?? new(); }
        catch { }
        return new();
    }

    public static void Yaz(string yol, KayitPlaniBelgesi d)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
        var tmp = yol + ".yaziliyor";   // önce yan dosya, sonra taşıma
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(d, Json));
        File.Move(tmp, yol, overwrite: true);
    }

    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
}
