/*
 * Serves authenticated HTTP endpoints that read and replace two JSON files in the data folder: the
 * weekly playout schedule and the recording plan. Each PUT cleans up every incoming entry in place
 * and checks it. It then overwrites the whole file under a shared lock and writes an audit entry.
 * The first invalid entry ends the request with 400, before anything is written.
 */
using LanviTec.App.Core.Playout;
using LanviTec.Server.Altyapi;
using LanviTec.Server.Guvenlik;

namespace LanviTec.Server.Uclar;

public static class TakvimUclari
{
    /// <summary>
    /// One-slot lock shared by both PUT handlers, so at most one schedule or plan write runs at a
    /// time; the GET handlers read without it.
    /// </summary>
    static readonly SemaphoreSlim Kilit = new(1, 1);

    public static void Esle(WebApplication app)
    {
        OturumYardimcilari.Yetki(app.MapGet("/api/takvim", (SunucuAyarlari ayar) =>
            {
                var belge = WeeklySchedule.Oku(Yol(ayar));
                var simdi = DateTime.Now;

                // Holds a time for each entry Id. An occurrence counts as applied when that time
                // is at or after it: for an occurrence at 10:00, a stored 10:00:05 gives true and
                // a stored 09:59 gives false.
                var uygulanan = WeeklySchedule.UygulananOku(
                    Path.Combine(ayar.DataKlasoru, "takvim-uygulanan.json"));

                // Her kayıt için sıradaki 7 gündeki olayın tam zamanı.
                var siradaki = WeeklySchedule.Olaylar(belge, simdi, 7)
                    .Take(100)
                    .Select(o => new
                    {
                        o.Kayit.Id,
                        o.Kayit.Ad,
                        o.Kayit.Liste,
                        o.Kayit.Kip,
                        o.Kayit.Davranis,
                        Zaman = o.Olay,
                        Uygulandi = uygulanan.TryGetValue(o.Kayit.Id, out var t)
                                    && t >= o.Olay
                    });

                // Siradaki is a lazy query capped at 100 occurrences, and it is enumerated only
                // when the response is serialised.
                return Results.Json(new { belge.Kayitlar, Listeler = Listeler(ayar), Siradaki = siradaki });
            }), "liste");

        OturumYardimcilari.Yetki(app.MapPut("/api/takvim", async (HttpContext c, KaydetIstegi g, SunucuAyarlari ayar, IslemKaydi kayit) =>
        {
            // A missing list is treated as empty, which passes and clears the schedule; more than
            // 200 entries is refused.
            var kayitlar = g.Kayitlar ?? new();
            if (kayitlar.Count > 200)
                return OturumYardimcilari.Hata($"En çok {200} takvim kaydı olabilir.", 400);

            var mevcutListeler = new HashSet<string>(Listeler(ayar), StringComparer.OrdinalIgnoreCase);

            foreach (var takvimKaydi in kayitlar)
            {
                takvimKaydi.Ad = (takvimKaydi.Ad ?? "").Trim();
                takvimKaydi.Liste = (takvimKaydi.Liste ?? "").Trim();
                // Days are deduplicated and sorted, so [3, 1, 3] becomes [1, 3].
                takvimKaydi.Gunler = (takvimKaydi.Gunler ?? new()).Distinct().OrderBy(x => x).ToList();
                // An Id that is blank, longer than 40 characters or contains any non letter/digit
                // character, such as "a-b", is replaced with a new 32-character hex GUID.
                if (string.IsNullOrWhiteSpace(takvimKaydi.Id) || takvimKaydi.Id.Length > 40
                    || !takvimKaydi.Id.All(char.IsLetterOrDigit))
                    takvimKaydi.Id = Guid.NewGuid().ToString("N");

                var zaman = WeeklySchedule.SaatCoz(takvimKaydi.Saat);
                // A time that SaatCoz parses is rewritten as hh:mm:ss; when SaatCoz returns null,
                // the original text is kept.
                if (zaman is { } z) takvimKaydi.Saat = z.ToString(@"hh\:mm\:ss");

                // The case-insensitive playlist set's Contains is passed as the existence check
                // for the entry's list.
                var hata = WeeklySchedule.Dogrula(takvimKaydi, mevcutListeler.Contains);
                if (hata != null) return OturumYardimcilari.Hata($"\"{takvimKaydi.Ad}\": {hata}", 400);
            }

            // This runs after Id replacement, so a duplicate can only come from a valid Id that
            // the client sent twice.
            if (kayitlar.Select(k => k.Id).Distinct().Count() != kayitlar.Count)
                return OturumYardimcilari.Hata("Aynı kimlikli iki kayıt var.", 400);

            await Kilit.WaitAsync();
            try { WeeklySchedule.Yaz(Yol(ayar), new TakvimBelgesi { Kayitlar = kayitlar }); }
            finally { Kilit.Release(); }

            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c),
                "Takvim", $"{kayitlar.Count} kayıt", "Tamam");
            return Results.Json(new { basarili = true });
        }), "liste");
    }

    public static void KayitPlaniEsle(WebApplication app)
    {
        OturumYardimcilari.Yetki(app.MapGet("/api/kayit-plani", (SunucuAyarlari ayar) =>
                Results.Json(new { Planlar = RecordingPlan.Oku(PlanYolu(ayar)).Planlar })), "liste");

        // Follows the same clean-up, check and write steps as the schedule, with a cap of 100 and
        // its start and end times normalised separately. There is no playlist or duplicate-Id
        // check.
        OturumYardimcilari.Yetki(app.MapPut("/api/kayit-plani", async (HttpContext c, PlanIstegi g, SunucuAyarlari ayar, IslemKaydi kayit) =>
        {
            var planlar = g.Planlar ?? new();
            if (planlar.Count > 100)
                return OturumYardimcilari.Hata($"En çok {100} kayıt planı olabilir.", 400);

            foreach (var plan in planlar)
            {
                plan.Ad = (plan.Ad ?? "").Trim();
                plan.Gunler = (plan.Gunler ?? new()).Distinct().OrderBy(x => x).ToList();
                if (string.IsNullOrWhiteSpace(plan.Id) || plan.Id.Length > 40
                    || !plan.Id.All(char.IsLetterOrDigit))
                    plan.Id = Guid.NewGuid().ToString("N");

                var baslangic = WeeklySchedule.SaatCoz(plan.Baslangic);
                if (baslangic is { } b) plan.Baslangic = b.ToString(@"hh\:mm\:ss");
                var bitis = WeeklySchedule.SaatCoz(plan.Bitis);
                if (bitis is { } e) plan.Bitis = e.ToString(@"hh\:mm\:ss");

                var hata = RecordingPlan.Dogrula(plan);
                if (hata != null) return OturumYardimcilari.Hata($"\"{plan.Ad}\": {hata}", 400);
            }

            await Kilit.WaitAsync();
            try
            {
                RecordingPlan.Yaz(PlanYolu(ayar), new KayitPlaniBelgesi { Planlar = planlar });
            }
            finally { Kilit.Release(); }

            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c),
                "Takvimli kayıt", $"{planlar.Count} plan", "Tamam");
            return Results.Json(new { basarili = true });
        }), "liste");
    }

    static string PlanYolu(SunucuAyarlari ayar)
        => Path.Combine(ayar.DataKlasoru, "kayit-plani.json");

    static string Yol(SunucuAyarlari ayar)
        => Path.Combine(ayar.DataKlasoru, "takvim.json");

    /// <summary>
    /// Lists the .json file names in the playlists subfolder without their extension, sorted by
    /// current culture ignoring case; a missing folder gives an empty list.
    /// </summary>
    static List<string> Listeler(SunucuAyarlari ayar)
    {
        var klasor = Path.Combine(ayar.DataKlasoru, "playlists");
        if (!Directory.Exists(klasor)) return new();
        return Directory.GetFiles(klasor, "*.json").Select(Path.GetFileNameWithoutExtension)
            .Where(x => x != null).Select(x => x!).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public sealed record KaydetIstegi(List<TakvimKaydi> Kayitlar);
    public sealed record PlanIstegi(List<KayitPlani> Planlar);
}
