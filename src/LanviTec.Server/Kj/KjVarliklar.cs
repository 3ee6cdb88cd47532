/*
 * Stores uploaded sprite assets (images, videos and fonts) in one configured folder. Each file is
 * named by the first 16 bytes of its SHA-256 hash, written as 32 lowercase hex characters, plus
 * its extension. KaydetAsync streams an upload into a temporary file while hashing it and enforces
 * the per-type size limit and a leading-byte signature. A video that is not already VP8/VP9 WebM
 * is converted with ffmpeg and hashed again. IceAktar accepts ready bytes only when the name
 * already matches their hash, and Yol and YaziTipiVarliklari read the folder back using the same
 * name rule and the Turler table.
 */
using System.Text.Json.Serialization;
using LanviTec.Server.Altyapi;
using LanviTec.Server.Medya;
using LanviTec.App.Core.Logging;

namespace LanviTec.Server.Kj;

/// <summary>Sprite varlık depolama — resim + video + yazı tipi. Dosyalar içerik özetinden
/// türetilen adla varlık klasöründe saklanır.</summary>
public sealed class KjVarliklar
{
    /// <summary>Varlık dosyası en büyük boyutu.</summary>
    public const long EnBuyukYukleme = 500L * 1024 * 1024; // 500 MB

    /// <summary>
    /// Stored assets and temporary upload and conversion files all live in this folder, so
    /// File.Move stays within one directory.
    /// </summary>
    private readonly string _klasor;

    public KjVarliklar(SunucuAyarlari ayar)
    {
        _klasor = ayar.KjVarlikKlasoru;
    }

    /// <summary>Varlık dosyasının yolu; ad kurala uymuyorsa ya da dosya yoksa null.</summary>
    public string Yol(string ad)
    {
        // The name must pass VarlikKurali before it is combined with the folder; a valid name with
        // no file on disk also returns null.
        if (!KjDogrulama.VarlikKurali.IsMatch(ad)) return null;
        var yol = Path.Combine(_klasor, ad);
        return File.Exists(yol) ? yol : null;
    }

    /// <summary>Dosya uzantısına göre MIME türü (bilinmiyorsa null).</summary>
    public static string IcerikTuru(string ad) =>
        Turler.TryGetValue(Path.GetExtension(ad).TrimStart('.').ToLowerInvariant(), out var t) ? t.MimeType : null;

    /// <summary>Yüklenen dosyayı kaydeder — içerik özeti adına kayıt, boyut ve imza doğrulaması.</summary>
    public async Task<(string No, string Tur, long Boyut)> KaydetAsync(Stream kaynak, string dosyaAdi,
        CancellationToken iptal)
    {
        // A null file name gives an empty extension, which Turler rejects.
        var uzanti = Path.GetExtension(dosyaAdi ?? "").TrimStart('.').ToLowerInvariant();
        if (!Turler.TryGetValue(uzanti, out var tur))
            throw new InvalidDataException("Bu dosya türü kabul edilmiyor. Resim (PNG, JPG, WEBP, GIF), video (WEBM, MP4, MOV) ya da yazı tipi (TTF, OTF) yükleyin.");
        // The GUID makes the temporary name unique, and FileMode.CreateNew fails rather than
        // overwriting an existing file.
        var gecici = Path.Combine(_klasor, "yukleme-" + Guid.NewGuid().ToString("N") + ".tmp");
        long boyut = 0;
        // The first 16 bytes are kept for the signature check, which covers the largest offset
        // ImzaUygun reads (8 + 4 = 12).
        var bas = new byte[16];
        var basUzunluk = 0;
        try
        {
            using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            await using (var hedef = new FileStream(gecici, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                var tampon = new byte[81920];
                int k;
                while ((k = await kaynak.ReadAsync(tampon, iptal)) > 0)
                {
                    boyut += k;
                    // The size is checked after each chunk, so an oversized upload stops early and
                    // the finally block removes the partial file. For png the limit is 26,214,400
                    // bytes, and the message shows it as 25.
                    if (boyut > tur.MaksBoyut) throw new InvalidDataException($"Dosya çok büyük (en fazla {tur.MaksBoyut / 1024 / 1024} MB).");
                    // Only the slots still free are filled: if the first read returns 10 bytes, t
                    // is 10, and the next read supplies the remaining 6.
                    if (basUzunluk < bas.Length) { var t = Math.Min(bas.Length - basUzunluk, k); Array.Copy(tampon, 0, bas, basUzunluk, t); basUzunluk += t; }
                    sha.AppendData(tampon, 0, k);
                    await hedef.WriteAsync(tampon.AsMemory(0, k), iptal);
                }
            }
            // These checks run after the write stream has been disposed, so the whole upload is on
            // disk.
            if (boyut == 0) throw new InvalidDataException("Dosya boş.");
            if (!ImzaUygun(uzanti, bas)) throw new InvalidDataException("Dosyanın içeriği uzantısıyla uyuşmuyor.");
            // This hash covers the bytes as uploaded; a converted video replaces it with the hash
            // of the converted file.
            var ozet = sha.GetHashAndReset();
            // Videolar yayına uygun tek biçimde (WebM) saklanır; çevrilen videonun özeti yeniden hesaplanır.
            if (tur.Tur == "video")
            {
                var donusturulen = await YayinaUygunVideoAsync(gecici, iptal);
                if (donusturulen != null)
                {
                    File.Delete(gecici);
                    // The converted file takes over the temporary name, so the same finally block
                    // and move logic handle both cases.
                    File.Move(donusturulen, gecici);
                    uzanti = "webm";
                    boyut = new FileInfo(gecici).Length;
                    await using (var akis = File.OpenRead(gecici))
                        ozet = await System.Security.Cryptography.SHA256.HashDataAsync(akis, iptal);
                }
            }
            // Hashing 16 bytes yields a 32-character name. "jpeg" is stored as "jpg", so identical
            // content uploaded with either extension ends up under one name.
            var no = Convert.ToHexString(ozet, 0, 16).ToLowerInvariant() + "." + (uzanti == "jpeg" ? "jpg" : uzanti);
            var hedefYol = Path.Combine(_klasor, no);
            // When identical content is already stored, the existing file is kept and the same
            // name is returned.
            if (File.Exists(hedefYol)) File.Delete(gecici); // aynı dosya daha önce yüklenmiş
            else File.Move(gecici, hedefYol);
            return (no, tur.Tur, boyut);
        }
        finally { try { if (File.Exists(gecici)) File.Delete(gecici); } catch { } }
    }

    /// <summary>Video zaten VP8/VP9 WebM ise null döner; değilse FFmpeg ile WebM'e çevirip yeni dosyanın
    /// yolunu döner. FFmpeg yoksa video çevrilmeden kalır (null).</summary>
    private static async Task<string> YayinaUygunVideoAsync(string yol, CancellationToken iptal)
    {
        // Without ffmpeg the video is kept as uploaded and null is returned.
        var kok = FfmpegKlasoru.Bul();
        if (kok == null)
        {
            AppLog.Warn("KJ varlığı: ffmpeg bulunamadı; video çevrilmeden saklandı (yayında oynamayabilir).");
            return null;
        }
        // Empty defaults mean a failed probe ends in the "Video okunamadı" exception below.
        var kodek = "";
        var pikselBicimi = "";
        try
        {
            // With csv=p=0, ffprobe prints the first video stream as "codec,pixfmt", for example
            // "h264,yuv420p". Its timeout is 60 seconds.
            var (_, cikti) = await CalistirAsync(FfmpegKlasoru.Arac(kok, "ffprobe"),
                new[] { "-v", "error", "-select_streams", "v:0", "-show_entries", "stream=codec_name,pix_fmt", "-of", "csv=p=0", yol },
                iptal, 60);
            var parcalar = cikti.Trim().Split(',');
            kodek = parcalar.ElementAtOrDefault(0)?.Trim().ToLowerInvariant() ?? "";
            pikselBicimi = parcalar.ElementAtOrDefault(1)?.Trim().ToLowerInvariant() ?? "";
        }
        catch (Exception hata) when (hata is not OperationCanceledException)
        {
            AppLog.Warn("KJ varlığı: ffprobe okunamadı: " + hata.Message);
        }
        // The file counts as playable only if it starts with the same four bytes ImzaUygun expects
        // for webm and the codec is vp8 or vp9. A VP9 stream inside an mp4 is therefore still
        // converted.
        if (ImzaUygunDosya(yol, 0x1A, 0x45, 0xDF, 0xA3) && (kodek == "vp8" || kodek == "vp9")) return null;
        if (kodek.Length == 0) throw new InvalidDataException("Video okunamadı (bozuk ya da desteklenmeyen dosya).");
        // Alpha is detected from the pixel format: "yuva420p" and "rgba" count as transparent,
        // "yuv420p" does not. Transparent sources are encoded as yuva420p so the alpha channel is
        // kept.
        var saydam = (pikselBicimi.Contains('a') && pikselBicimi.StartsWith("yuva", StringComparison.Ordinal))
                     || pikselBicimi is "argb" or "rgba" or "bgra" or "abgr";
        var hedef = yol + ".donusum.webm";
        // -an drops audio, -y overwrites any leftover output, and the encoder is libvpx.
        var arg = new List<string>
        {
            "-hide_banner", "-loglevel", "error", "-y", "-i", yol, "-an",
            "-c:v", "libvpx", "-b:v", "8M", "-crf", "8", "-deadline", "good", "-cpu-used", "4", "-auto-alt-ref", "0",
            "-pix_fmt", saydam ? "yuva420p" : "yuv420p", "-f", "webm", hedef,
        };
        AppLog.Info("KJ varlığı: video yayın için WebM'e çevriliyor (" + kodek + (saydam ? ", saydam" : "") + ").");
        // Conversion may take up to 1800 seconds (30 minutes).
        var (cikis, ffmpegCiktisi) = await CalistirAsync(FfmpegKlasoru.Arac(kok, "ffmpeg"), arg, iptal, 1800);
        // A non-zero exit, or a missing or empty output file, counts as failure. The partial
        // output is removed, and the source is left for the caller's finally block.
        if (cikis != 0 || !File.Exists(hedef) || new FileInfo(hedef).Length == 0)
        {
            try { File.Delete(hedef); } catch { }
            AppLog.Warn("KJ varlığı: video çevrilemedi: " + ffmpegCiktisi.Trim());
            throw new InvalidDataException("Video yayına uygun biçime (WebM) çevrilemedi. Dosya bozuk olabilir.");
        }
        return hedef;
    }

    /// <summary>
    /// A short read or any I/O error counts as no match.
    /// </summary>
    private static bool ImzaUygunDosya(string yol, params byte[] imza)
    {
        try
        {
            using var akis = File.OpenRead(yol);
            var b = new byte[imza.Length];
            return akis.Read(b, 0, b.Length) == b.Length && b.SequenceEqual(imza);
        }
        catch { return false; }
    }

    /// <summary>ffprobe/ffmpeg çalıştırıcısı; zaman aşımında süreç sonlandırılır. Çıkış kodu sıfır değilse
    /// stderr + stdout döner.</summary>
    private static async Task<(int Cikis, string Cikti)> CalistirAsync(string exe, IEnumerable<string> arg, CancellationToken iptal, int zamanAsimiSn)
    {
        // Arguments go through ArgumentList one by one, so paths containing spaces need no
        // quoting.
        var bsi = new System.Diagnostics.ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in arg) bsi.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(bsi) ?? throw new InvalidOperationException("ffmpeg başlatılamadı.");
        // Some platforms refuse the priority change, and the process then runs at its default
        // priority.
        try { p.PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal; } catch { }
        // Both pipes are drained while the process runs, so a full output buffer cannot stall the
        // child until the timeout.
        var cikti = p.StandardOutput.ReadToEndAsync(iptal);
        var hata = p.StandardError.ReadToEndAsync(iptal);
        // Either caller cancellation or the timeout kills the process tree and rethrows
        // OperationCanceledException. YayinaUygunVideoAsync does not catch this exception, so it
        // propagates.
        using var zaman = CancellationTokenSource.CreateLinkedTokenSource(iptal);
        zaman.CancelAfter(TimeSpan.FromSeconds(zamanAsimiSn));
        try { await p.WaitForExitAsync(zaman.Token); }
        catch (OperationCanceledException) { try { p.Kill(true); } catch { } throw; }
        var ciktiMetni = await cikti;
        var hataMetni = await hata;
        // On failure the text is stderr followed by stdout.
        return (p.ExitCode, p.ExitCode == 0 ? ciktiMetni : hataMetni + ciktiMetni);
    }

    /// <summary>Hazır içeriği varlık olarak içe aktarır; ad kurala, türe, boyuta, imzaya ve içerik
    /// özetine uymuyorsa false.</summary>
    public bool IceAktar(string ad, byte[] icerik)
    {
        // The name is checked first, then the type, the size, the leading signature and finally
        // the hash prefix; the first failure returns false.
        if (!KjDogrulama.VarlikKurali.IsMatch(ad)) return false;
        var uzanti = Path.GetExtension(ad).TrimStart('.');
        if (!Turler.TryGetValue(uzanti, out var tur) || icerik.Length > tur.MaksBoyut || !ImzaUygun(uzanti, icerik)) return false;
        // This is the same 32-hex-character prefix that KaydetAsync builds, so a valid name looks
        // like "<32 hex>.png".
        var beklenen = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(icerik), 0, 16).ToLowerInvariant();
        if (!ad.StartsWith(beklenen, StringComparison.Ordinal)) return false; // ad içeriğin kendi özetiyle uyumlu olmalı
        var yol = Path.Combine(_klasor, ad);
        // An existing file is left untouched and the method still returns true.
        if (!File.Exists(yol)) File.WriteAllBytes(yol, icerik);
        return true;
    }

    /// <summary>
    /// imza compares raw bytes from offset 0, and metin compares ASCII characters at an offset.
    /// Both return false when the buffer is too short, so a 3-byte png fails.
    /// </summary>
    private static bool ImzaUygun(string uzanti, byte[] b)
    {
        bool imza(params byte[] imza) => b.Length >= imza.Length && imza.Select((x, i) => b[i] == x).All(x => x);
        bool metin(int konum, string s) => b.Length >= konum + s.Length && s.Select((c, i) => b[konum + i] == (byte)c).All(x => x);
        return uzanti switch
        {
            "png" => imza(0x89, 0x50, 0x4E, 0x47),
            "jpg" or "jpeg" => imza(0xFF, 0xD8, 0xFF),
            "gif" => metin(0, "GIF8"),
            "webp" => metin(0, "RIFF") && metin(8, "WEBP"),
            "webm" => imza(0x1A, 0x45, 0xDF, 0xA3),
            "mp4" => metin(4, "ftyp"),
            "mov" => metin(4, "ftyp") || metin(4, "moov") || metin(4, "wide") || metin(4, "mdat") || metin(4, "free"),
            "ttf" => imza(0x00, 0x01, 0x00, 0x00) || metin(0, "true"),
            "otf" => metin(0, "OTTO") || imza(0x00, 0x01, 0x00, 0x00),
            "woff" => metin(0, "wOFF"),
            "woff2" => metin(0, "wOF2"),
            _ => false,
        };
    }

    /// <summary>Varlık klasöründeki yazı tipi dosyalarının adları.</summary>
    public IEnumerable<string> YaziTipiVarliklari() =>
        Directory.GetFiles(_klasor).Select(Path.GetFileName)
            .Where(a => a != null && KjDogrulama.VarlikKurali.IsMatch(a)
                        && Turler.TryGetValue(Path.GetExtension(a).TrimStart('.'), out var t) && t.Tur == "yazitipi");

    /// <summary>
    /// Keys are lowercase extensions without the dot, and MaksBoyut is in bytes: 25 MB for images,
    /// 500 MB for videos and 40 MB for fonts. KaydetAsync returns Tur as the category, and
    /// YaziTipiVarliklari filters on "yazitipi".
    /// </summary>
    public static readonly Dictionary<string, (string MimeType, long MaksBoyut, string Tur)> Turler = new()
    {
        ["png"]  = ("image/png", 25L * 1024 * 1024, "resim"),
        ["jpg"]  = ("image/jpeg", 25L * 1024 * 1024, "resim"),
        ["jpeg"] = ("image/jpeg", 25L * 1024 * 1024, "resim"),
        ["webp"] = ("image/webp", 25L * 1024 * 1024, "resim"),
        ["gif"]  = ("image/gif", 25L * 1024 * 1024, "resim"),
        ["webm"] = ("video/webm", 500L * 1024 * 1024, "video"),
        ["mp4"]  = ("video/mp4", 500L * 1024 * 1024, "video"),
        ["mov"]  = ("video/quicktime", 500L * 1024 * 1024, "video"),
        ["ttf"]  = ("font/ttf", 40L * 1024 * 1024, "yazitipi"),
        ["otf"]  = ("font/otf", 40L * 1024 * 1024, "yazitipi"),
    };
}
