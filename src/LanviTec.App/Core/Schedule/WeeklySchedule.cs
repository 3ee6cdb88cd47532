namespace LanviTec.App.Core.Schedule;

using System.Globalization;
using System.IO;
using System.Text.Json;

/// <summary>Haftalık liste takvimi kaydı. Kayıtlar takvim.json'da, uygulanan
/// olaylar takvim-uygulanan.json'da tutulur; dosyalar atomik (.yaziliyor →
/// Move) yazılır. Gunler 1=Pzt..7=Paz (ISO).</summary>

public sealed class TakvimKaydi
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Ad { get; set; } = "";
    public bool Acik { get; set; } = true;
    public List<int> Gunler { get; set; } = new();   // 1=Pzt..7=Paz — DayOfWeek'e (0=Paz) dökün
    public string Saat { get; set; } = "20:00:00";   // hh:mm:ss
    public string Liste { get; set; } = "";          // kayıtlı liste adı
    public string Kip { get; set; } = "kesin";       // kesin | yumusak
    public string Davranis { get; set; } = "degistir"; // degistir | ekle
    public int OnceDakika { get; set; } = 10;         // yayın anı − bu değer ile uygulanır (pencere doğrulaması: 1-120)
}

public sealed class TakvimBelgesi
{
    public List<TakvimKaydi> Kayitlar { get; set; } = new();
}

public static class WeeklySchedule
{
    public const string DosyaAdi = "takvim.json";
    public const string UygulananDosyaAdi = "takvim-uygulanan.json";
    public const int EnCokKayit = 200;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>"19:00", "19:00:00", "h:mm", "h:mm:ss" (InvariantCulture); 24 saatten
    /// küçük değilse ya da anlaşılamazsa null.</summary>
    public static TimeSpan? SaatCoz(string? s) =>
        TimeSpan.TryParseExact((s ?? "").Trim(), new[] { "hh\\:mm\\:ss", "h\\:mm\\:ss", "hh\\:mm", "h\\:mm" },
            CultureInfo.InvariantCulture, out TimeSpan t) && t < TimeSpan.FromDays(1)
            ? t : null;

    /// <summary>ISO dönüşümü: DayOfWeek 0=Paz → 7.</summary>
    private static int IsoGun(DateTime d) => d.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek;

    /// <summary>Kaydın bir dakikalık geri payla bir sonraki olay anı; yoksa null.</summary>
    public static DateTime? SonrakiOlay(TakvimKaydi k, DateTime simdi)
    {
        if (SaatCoz(k.Saat) is not TimeSpan ts || k.Gunler is null || k.Gunler.Count == 0)
        {
            return null;
        }
        // The scan starts at yesterday so an event from just before midnight still counts inside
        // the one-minute grace period; eight days ahead covers every weekday.
        for (int g = -1; g <= 7; g++)
        {
            DateTime aday = simdi.Date.AddDays(g) + ts;
            // An event up to one minute past is still returned, so a late check does not skip it.
            if (aday >= simdi.AddMinutes(-1) && k.Gunler.Contains(IsoGun(aday.Date)))
            {
                return aday;
            }
        }
        return null;
    }

    /// <summary>Önizleme satırları: açık kayıtların bugünden başlayarak gun gün
    /// içindeki olayları, zamana göre artan sırada.</summary>
    public static List<(TakvimKaydi Kayit, DateTime Olay)> Olaylar(TakvimBelgesi d, DateTime simdi, int gun)
    {
        List<(TakvimKaydi, DateTime)> o = new();
        foreach (TakvimKaydi k in d.Kayitlar.Where(x => x.Acik))
        {
            if (SaatCoz(k.Saat) is not TimeSpan ts)
            {
                continue;
            }
            // The count starts at today's midnight, so gun = 1 gives only today's events that are
            // still ahead.
            for (int g = 0; g < gun; g++)
            {
                DateTime aday = simdi.Date.AddDays(g) + ts;
                if (k.Gunler.Contains(IsoGun(aday.Date)) && aday >= simdi.AddMinutes(-1))
                {
                    o.Add((k, aday));
                }
            }
        }
        return o.OrderBy(x => x.Item2).ToList();
    }

    /// <summary>Şu an uygulanacak kayıtlar: sonraki olay simdi + OnceDakika (1-120)
    /// içinde ve uygulanan kayıtta bu kimlik için o olaydan eski bir zaman var
    /// ya da hiç yok. Zamana göre artan sırada.</summary>
    public static List<(TakvimKaydi Kayit, DateTime Olay)> Uygulanacaklar(
        TakvimBelgesi d, IReadOnlyDictionary<string, DateTime> uygulanan, DateTime simdi)
    {
        List<(TakvimKaydi, DateTime)> o = new();
        foreach (TakvimKaydi k in d.Kayitlar.Where(x => x.Acik && !string.IsNullOrWhiteSpace(x.Liste)))
        {
            if (SonrakiOlay(k, simdi) is not DateTime olay)
            {
                continue;
            }
            // The window is clamped to 1-120 here too, so a stored value outside that range still
            // gives a bounded window.
            if ((olay - simdi).TotalMinutes > Math.Clamp(k.OnceDakika, 1, 120))
            {
                continue;                     // henüz hazırlık penceresinde değil
            }
            // Applying stores the event time under the Id; a later event counts as not yet
            // applied.
            if (!uygulanan.TryGetValue(k.Id, out DateTime son) || son < olay)
            {
                o.Add((k, olay));
            }
        }
        return o.OrderBy(x => x.Item2).ToList();
    }

    /// <summary>Kayıt doğrulaması; sorun varsa Türkçe iletiyi, yoksa null döner.
    /// listeVar kayıtlı listenin varlığını denetler.</summary>
    public static string? Dogrula(TakvimKaydi k, Func<string, bool> listeVar)
    {
        if (string.IsNullOrWhiteSpace(k.Ad) || k.Ad.Length > 80)
        {
            return "Ad 1-80 karakter olmalı.";
        }
        if (k.Gunler is null || k.Gunler.Count == 0 || k.Gunler.Any(g => g < 1 || g > 7))
        {
            return "En az bir gün seçin.";
        }
        if (SaatCoz(k.Saat) is null)
        {
            return "Saat anlaşılamadı (ör. 19:00 ya da 19:00:00).";
        }
        if (string.IsNullOrWhiteSpace(k.Liste) || k.Liste.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !listeVar(k.Liste))
        {
            return "Kayıtlı liste bulunamadı.";
        }
        if (k.Kip != "kesin" && k.Kip != "yumusak")
        {
            return "Başlama kipi geçersiz.";
        }
        if (k.Davranis != "degistir" && k.Davranis != "ekle")
        {
            return "Davranış geçersiz.";
        }
        if (k.OnceDakika is < 1 or > 120)
        {
            return "Hazırlık süresi 1-120 dakika olmalı.";
        }
        return null;
    }

    public static TakvimBelgesi Oku(string yol)
    {
        try
        {
            // A missing file gives an empty document; an existing file that cannot be read or
            // parsed raises the error so its entries are not overwritten by the next save.
            return File.Exists(yol) ? JsonSerializer.Deserialize<TakvimBelgesi>(File.ReadAllText(yol), Json) ?? new() : new();
        }
        catch when (!File.Exists(yol))
        {
            return new();
        }
    }

    public static void Yaz(string yol, TakvimBelgesi d) => AtomikYaz(yol, JsonSerializer.Serialize(d, Json));

    public static Dictionary<string, DateTime> UygulananOku(string yol)
    {
        try
        {
            // Read without the shared options: property names must match exactly.
            return File.Exists(yol) ? JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(yol)) ?? new() : new();
        }
        catch
        {
            return new();
        }
    }

    public static void UygulananYaz(string yol, Dictionary<string, DateTime> d) => AtomikYaz(yol, JsonSerializer.Serialize(d, Json));

    private static void AtomikYaz(string yol, string metin)
    {
        // The path must have a directory part; a bare file name makes the null-forgiving value
        // fail.
        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
        string gecici = yol + ".yaziliyor";
        // The full text goes to the side file first, so a crash leaves the previous file intact
        // and only the move replaces it.
        File.WriteAllText(gecici, metin);
        File.Move(gecici, yol, overwrite: true);
    }
}
