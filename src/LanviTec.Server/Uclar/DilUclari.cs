/*
 * Serves the saved UI language (default "tr") and, per language, a translation dictionary built
 * from Ceviri.Sozluk on first request and cached.
 */
using LanviTec.App.Core.Dil;
using LanviTec.Server.Altyapi;

namespace LanviTec.Server.Uclar;

public static class DilUclari
{
    // Dil sözlüğü — ilk istekte bir kez hazırlanıp önbelleğe alınır.
    private static readonly Dictionary<string, Dictionary<string, string>> Hazir = new();

    public static void Esle(WebApplication app)
    {
        app.MapGet("/api/dil", (SunucuAyarlari ayar) => Results.Json(new { dil = Ceviri.Oku(ayar.VeriKoku) ?? "tr" }));

        // Tüm arayüz sözlüğü — sayfanın metni bununla değiştirilir.
        app.MapGet(
            "/api/ceviri/{dil}",
            (string dil) =>
            {
                var sira = Array.IndexOf(Ceviri.Diller, dil);
                // A code at index 0 of Ceviri.Diller, or an unknown code (-1), gets an empty
                // dictionary. Otherwise the value arrays start at the second language, so index 2
                // reads Value[1].
                if (sira < 1)
                    return Results.Json(new Dictionary<string, string>());
                lock (Hazir)
                {
                    if (!Hazir.TryGetValue(dil, out var sozluk))
                        Hazir[dil] = sozluk = Ceviri
                            .Sozluk()
                            .ToDictionary(p => p.Key, p => p.Value[sira - 1]);
                    // Serialization happens inside the lock, so readers never see the dictionary
                    // mid-insert.
                    return Results.Json(sozluk);
                }
            }
        );
    }
}
