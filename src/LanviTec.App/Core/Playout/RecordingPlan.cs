using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LanviTec.App.Core.Playout;

/// <summary>Haftalık kayıt planları: açık pencere hesabı, doğrulama ve belgenin dosyaya okunup yazılması.
/// Belge okunamazsa boş belge döner; geçersiz saatli plan hiçbir pencere döndürmez.</summary>
public static class RecordingPlan
{
    public const string DosyaAdi = "kayit-plani.json";
    public const int EnCokPlan = 100;
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>DayOfWeek (Pazar=0) → planın ISO 1=Pzt…7=Pzr.</summary>
    static int IsoGun(DateTime d) => d.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek;

    /// <summary>Plan açıksa ve simdi bugünün ya da dünün başlattığı bir pencerenin içindeyse o pencere; değilse null.
    /// Bitiş başlangıçtan önceyse pencere ertesi güne taşar.</summary>
    public static (DateTime Baslangic, DateTime Bitis)? AktifPencere(KayitPlani p, DateTime simdi)
    {
        // The two times are compared as parsed values, so equal times written differently also
        // give no window.
        if (!p.Acik || WeeklySchedule.SaatCoz(p.Baslangic) is not { } a || WeeklySchedule.SaatCoz(p.Bitis) is not { } b || a == b) return null;
        // Both today and yesterday are checked, because a window that passes midnight was started
        // by the previous day's plan and is still open this morning.
        foreach (var g in new[] { 0, 1 })
        {
            var gun = simdi.Date.AddDays(-g);
            if (!p.Gunler.Contains(IsoGun(gun))) continue;
            var bas = gun + a;
            // When the end is not after the start, the end falls on the next day: 19:00–08:00
            // started on Monday ends at 08:00 on Tuesday.
            var bit = b > a ? gun + b : gun.AddDays(1) + b;          // geceyi geçen aralık (örn. 19:00–08:00)
            // The start is inclusive and the end is exclusive, so at exactly the end time the
            // window is already closed.
            if (simdi >= bas && simdi < bit) return (bas, bit);
        }
        return null;
    }

    /// <summary>Plan doğrulama: ilk hatanın metni, geçerliyse null.</summary>
    public static string? Dogrula(KayitPlani p)
    {
        // The name must be usable as a file name, so characters that are invalid in file names are
        // rejected.
        if (string.IsNullOrWhiteSpace(p.Ad) || p.Ad.Length > 60 || p.Ad.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return "Ad 1-60 karakter olmalı, dosya adında kullanılamayan karakter içermemeli.";
        if (p.Gunler is not { Count: > 0 } || p.Gunler.Any(g => g is < 1 or > 7))
            return "En az bir gün seçin.";
        if (WeeklySchedule.SaatCoz(p.Baslangic) is null || WeeklySchedule.SaatCoz(p.Bitis) is null)
            return "Saat anlaşılamadı (ör. 19:00 ya da 19:00:00).";
        // This compares the raw text, so "19:00" and "19:00:00" pass here; AktifPencere still
        // returns no window for that plan.
        if (p.Baslangic == p.Bitis)
            return "Başlangıç ve bitiş aynı olamaz.";
        if (p.Kaynak is not ("program" or "temiz"))
            return "Kaynak geçersiz.";
        return null;
    }

    /// <summary>Belgeyi okur: yoksa ya da bozuksa boş belge.</summary>
    public static KayitPlaniBelgesi Oku(string yol)
    {
        try
        {
            // A file that holds only the JSON null deserializes to null, which also becomes an
            // empty document.
            if (File.Exists(yol)) return JsonSerializer.Deserialize<KayitPlaniBelgesi>(File.ReadAllText(yol), Json) ?? new();
        }
        catch { }
        return new();
    }

    /// <summary>Belgeyi önce geçici dosyaya yazar, sonra asıl yolun üstüne taşır.</summary>
    public static void Yaz(string yol, KayitPlaniBelgesi d)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
        var t = yol + ".yaziliyor";
        File.WriteAllText(t, JsonSerializer.Serialize(d, Json));
        // The move overwrites the target, so a crash during the write leaves the old document
        // whole and only the temporary file half written.
        File.Move(t, yol, true);
    }
}
