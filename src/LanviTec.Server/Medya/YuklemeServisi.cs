/*
 * Streams a single multipart/form-data file upload into a server-chosen folder. The client
 * supplies only a file name, which is reduced to a bare, sanitised name and checked against an
 * extension allow-list. The data is first written to a reserved ".part" file and renamed to its
 * final, non-clashing name only after the whole body has arrived. Errors are raised as ListeHatasi
 * with an HTTP status code.
 */
namespace LanviTec.Server.Medya;

using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using LanviTec.App.Core.Media;
using LanviTec.Server.Altyapi;

/// <summary>
/// Web arayüzünden dosya yükleme. Yalnızca Gelen Kutusu'na yazar.
/// </summary>
/// <remarks>
/// Sınırlar:
///  - Gelen Kutusu'nun dışına yazma yok (yol hiçbir zaman istemciden alınmaz);
///  - küçük disk koruması (512 MB);
///  - geçici dosya (.part) ve atomik geçiş;
///  - gönderilen ad yalnızca dosya adı olarak alınır.
/// </remarks>
public static class YuklemeServisi
{
    public static readonly string[] VideoUzantilari =
        { ".mp4", ".mov", ".mxf", ".avi", ".mkv", ".ts", ".mpg", ".mpeg", ".wmv" };
    public static readonly string[] DigerUzantilar =
        { ".webm", ".png", ".jpg", ".jpeg", ".tga", ".gif", ".mp3", ".wav", ".aac", ".m4a" };

    public const string GelenKutusuAdi = "Gelen Kutusu";

    /// <summary>
    /// The comparison is case-insensitive because the extension is lowercased, so "CLIP.MP4"
    /// passes.
    /// </summary>
    public static bool UzantiUygun(string ad) =>
        VideoUzantilari.Concat(DigerUzantilar)
                       .Contains(Path.GetExtension(ad).ToLowerInvariant());

    /// <summary>Dosya adına dönüşmüş yol ayırıcıları, denetim karakterleri ve geçersiz Windows karakterlerini ayıklar.</summary>
    public static string AdTemizle(string ad)
    {
        // Splitting on both separators keeps only the last path segment. For example,
        // "..\\dir/a.mp4" becomes "a.mp4", and null becomes an empty name.
        var taban = Path.GetFileName((ad ?? "").Replace('\\', '/').Split('/').Last()).Trim();
        // The set of invalid characters depends on the platform. Each invalid or control character
        // becomes '_'.
        var geçersiz = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(taban.Length);
        foreach (var ch in taban)
            sb.Append(geçersiz.Contains(ch) || char.IsControl(ch) ? '_' : ch);
        // Leading dots are stripped, so ".x.mp4" becomes "x.mp4" and an all-dot name becomes
        // empty.
        taban = sb.ToString().Trim().TrimStart('.');
        // Names longer than 180 characters are cut in the stem, keeping the extension, so the
        // result is exactly 180 characters.
        if (taban.Length > 180)
        {
            var uz = Path.GetExtension(taban);
            taban = Path.GetFileNameWithoutExtension(taban)[..(180 - uz.Length)] + uz;
        }
        return taban;
    }

    /// <summary>Var olan bir dosyanın üzerine yazılmamak için boş ad arar; dosya + .part birlikte bakılır.</summary>
    public static string BosAdBul(string klasor, string ad)
    {
        var taban = Path.GetFileNameWithoutExtension(ad);
        var uz = Path.GetExtension(ad);
        var hedef = Path.Combine(klasor, ad);
        int s = 2;
        // An in-progress ".part" file also reserves its name. For example, if "a.mp4" exists, the
        // candidates are "a (2).mp4", then "a (3).mp4", and so on.
        while (File.Exists(hedef) || File.Exists(hedef + ".part"))
            hedef = Path.Combine(klasor, $"{taban} ({s++}){uz}");
        return hedef;
    }

    public sealed record Sonuc(string Ad, string Yol, long Boyut, bool Kutuphaneye);

    public static async Task<Sonuc> YukleAsync(HttpContext c, string hedefKlasor, CancellationToken iptal)
    {
        // İstek gövdesi üzerindeki boyut üst sınırı kaldırılır; bunun yerine disk alanı denetimi uygulanır.
        var istLimit = c.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        // The server's request-size cap is lifted only when the feature is writable. The
        // free-space check below takes its place.
        if (istLimit is { IsReadOnly: false }) istLimit.MaxRequestBodySize = null;

        if (!MediaTypeHeaderValue.TryParse(c.Request.ContentType, out var tip)
            || !tip.MediaType.Equals("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            throw new ListeHatasi("Dosya yükleme isteği bekleniyordu.", 400);
        // Boundaries that are empty or longer than 200 characters are rejected before any parsing.
        var sınır = HeaderUtilities.RemoveQuotes(tip.Boundary).Value ?? "";
        if (string.IsNullOrEmpty(sınır) || sınır.Length > 200)
            throw new ListeHatasi("Geçersiz yükleme isteği.", 400);

        Directory.CreateDirectory(hedefKlasor);
        // The space check runs only when Content-Length is known. Example: a 1 GB body needs at
        // least 1.5 GB free, otherwise the request fails with 507.
        if (c.Request.ContentLength is { } gövde)
        {
            try
            {
                // Gövde boyutunun üstüne 512 MB pay bırakılır.
                var boş = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(hedefKlasor))!);
                if (boş.IsReady && boş.AvailableFreeSpace < gövde + 512L * 1024 * 1024)
                    throw new ListeHatasi("Hedef diskte yeterli boş alan yok.", 507);
            }
            catch (ListeHatasi) { throw; }
            catch { /* geçersiz yol/UNC: denetim atlanır */ }
        }

        // Section headers are limited to 16 KB.
        var okuyucu = new MultipartReader(sınır, c.Request.Body) { HeadersLengthLimit = 16 * 1024 };
        MultipartSection? bolum;
        // Non-file sections are skipped. The method returns after the first file section, so any
        // later files are never read.
        while ((bolum = await okuyucu.ReadNextSectionAsync(iptal)) is not null)
        {
            if (!ContentDispositionHeaderValue.TryParse(bolum.ContentDisposition, out var cd)
                || !cd.IsFileDisposition()) continue;
            // The extended filename* value is preferred over the plain filename.
            var ad = AdTemizle(cd.FileNameStar.Value ?? cd.FileName.Value ?? "");
            if (string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(ad)))
                throw new ListeHatasi("Dosya adı geçersiz.", 400);
            if (!UzantiUygun(ad))
                throw new ListeHatasi("Bu dosya türü yüklenemez (" + Path.GetExtension(ad) +
                                      "). İzin verilenler: " + string.Join(", ", VideoUzantilari.Concat(DigerUzantilar)), 415);
            string hedef, parca;
            // The lock makes choosing a free name and creating its empty ".part" marker one step
            // for every upload in this process. CreateNew throws if another process created the
            // file in between.
            lock (typeof(YuklemeServisi)) // ad seçimi + .part işareti atomik olsun
            {
                hedef = BosAdBul(hedefKlasor, ad);
                parca = hedef + ".part";
                using var işaret = new FileStream(parca, FileMode.CreateNew, FileAccess.Write);
            }
            long boyut = 0;
            try
            {
                // The marker is reopened with Truncate and written in 1 MB chunks.
                await using (var fs = new FileStream(parca, FileMode.Truncate, FileAccess.Write,
                                                    FileShare.None, 1 << 20, FileOptions.Asynchronous))
                {
                    var tampon = new byte[1 << 20];
                    int oku;
                    while ((oku = await bolum.Body.ReadAsync(tampon, iptal)) > 0)
                    {
                        await fs.WriteAsync(tampon.AsMemory(0, oku), iptal);
                        boyut += oku;
                    }
                }
                // An empty part fails the request. The catch below deletes the ".part" file on
                // this error, on cancellation and on any I/O error.
                if (boyut == 0) throw new ListeHatasi("Dosya boş.", 400);
                // This rename does not overwrite, so a file that appeared at the target since
                // BosAdBul makes the upload fail rather than replace it.
                File.Move(parca, hedef);
            }
            catch
            {
                try { File.Delete(parca); } catch { }
                throw;
            }
            // Kutuphaneye is true only for video extensions.
            return new Sonuc(Path.GetFileName(hedef), hedef, boyut,
                             VideoUzantilari.Contains(Path.GetExtension(hedef).ToLowerInvariant()));
        }
        // Reached when the body holds no section with a file disposition.
        throw new ListeHatasi("İstekte dosya yok.", 400);
    }
}
