/*
 * Decides how a video file can be played in a browser and, when it cannot be played as is, builds
 * a browser-friendly copy in a cache folder in the background. HazirlaAsync is the entry point: it
 * looks for a finished copy, checks for a running or recently failed job, probes the streams with
 * ffprobe through Incele, and either serves the source or starts Donustur. Jobs are tracked in
 * `_isler` by a key built from the file's path, size and modification time. The `_sira` semaphore
 * lets one ffmpeg conversion run at a time. OnbellegiBudama trims the cache before each
 * conversion.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanviTec.App.Core.Logging;

namespace LanviTec.Server.Medya;

/// <summary>
/// Tarayıcının oynatamadığı vitrin dosyaları için önizleme kopyası üreten vekil.
///
/// Neden var: vitrin dosyaları; MXF, MOV, eski MPEG-1/2 gibi tarayıcı dışı
/// containerlar/codec'lerde geliyor. Bunlar olduğu gibi tarayıcıya verilince oynatılamıyor.
///
/// Çözüm: her dosyanın akışları ffprobe ile incelenir; tarayıcı dostu olanlar doğrudan
/// verilir, diğerleri için önbellek klasöründe tarayıcı dostu bir kopya
/// (H.264+AAC ya da alfayı korumak için VP9+Opus) arka planda üretilir.
/// Üretim sürerken ilerleme bildirilir.
/// </summary>
public sealed class OnizlemeVekili
{
    /// <summary>
    /// Soft cap checked only by OnbellegiBudama before a conversion starts, so the copy being built
    /// can push the folder past it for a while.
    /// </summary>
    private const long OnbellekSiniri = 16_106_127_360; // 15 GB.
    private readonly string _klasor;
    private readonly string _ffmpeg;
    private readonly string _ffprobe;
    /// <summary>
    /// Jobs by cache key; a failed job stays here so its error can be reported for a minute, and a
    /// successful one is removed once its copy exists on disk.
    /// </summary>
    private readonly ConcurrentDictionary<string, Is> _isler = new();
    /// <summary>
    /// Probe results by cache key; a null value records a failed probe so the same file is not
    /// probed again.
    /// </summary>
    private readonly ConcurrentDictionary<string, Inceleme> _incelemeler = new();
    /// <summary>
    /// Jobs queued behind a running conversion wait here and report progress 0 until they start.
    /// </summary>
    private readonly SemaphoreSlim _sira = new(1, 1); // Aynı anda tek ffmpeg dönüştürmesi çalışır.

    public OnizlemeVekili(Altyapi.SunucuAyarlari ayar)
    {
        _klasor = Path.Combine(ayar.WebKlasoru, "onizleme-onbellek");
        Directory.CreateDirectory(_klasor);
        // When no ffmpeg folder is found, both tool paths stay null and HazirlaAsync only serves
        // .mp4, .m4v and .webm directly.
        var klasor = FfmpegKlasoru.Bul();
        _ffmpeg = klasor is null ? null : FfmpegKlasoru.Arac(klasor, "ffmpeg");
        _ffprobe = klasor is null ? null : FfmpegKlasoru.Arac(klasor, "ffprobe");
        if (klasor is null)
        {
            // En onemli algi: onizleme Web (headless sunucu) uzerinde ffmpeg gerektirir.
            AppLog.Warn("Önizleme: ffmpeg bulunamadı; MOV / MXF gibi dosyalar tarayıcıda önizlenemeyecek.");
        }
    }

    /// <summary>
    /// Never waits for a conversion: it returns a file to serve, a "preparing" state with progress,
    /// or an error. A later call for the same file picks up the progress or the finished copy.
    /// </summary>
    public async Task<Sonuc> HazirlaAsync(string kaynak, CancellationToken iptal)
    {
        var file = new FileInfo(kaynak);
        if (!file.Exists) return new Sonuc(SonucTuru.Hata, Mesaj: "Dosya diskte bulunamadı.");
        var uzanti = file.Extension.ToLowerInvariant();
        var icerikTuru = Uclar.MedyaUclari.OynatmaTuru(kaynak);
        // Non-video types are served as they are; MXF and unknown binary types still go through
        // probing.
        if (!icerikTuru.StartsWith("video/", StringComparison.Ordinal)
            && icerikTuru != "application/mxf" && icerikTuru != "application/octet-stream")
            return new Sonuc(SonucTuru.Dosya, kaynak, icerikTuru);

        // Size and modification time are part of the key, so an edited source gets a new copy; the
        // path is upper-cased, so paths differing only in case share one key.
        var anahtar = Anahtar(file);
        foreach (var uz in new[] { ".mp4", ".webm" })
        {
            var hazir = Path.Combine(_klasor, anahtar + uz);
            if (File.Exists(hazir))
            {
                // The access time is what OnbellegiBudama sorts by, so touching it keeps
                // often-used copies from being pruned first.
                try { File.SetLastAccessTimeUtc(hazir, DateTime.UtcNow); } catch { /* salt okunur olabilir */ }
                return new Sonuc(SonucTuru.Dosya, hazir, uz == ".mp4" ? "video/mp4" : "video/webm");
            }
        }

        // A job that has neither failed nor finished is still running or queued; a finished job
        // has already returned above through its cached file.
        if (_isler.TryGetValue(anahtar, out var mevcut))
        {
            if (mevcut.Hata is not null)
            {
                // Hata bir dakika boyunca hatırlanır; sonrasında yeniden denenir.
                if (DateTime.UtcNow - mevcut.HataZamani < TimeSpan.FromMinutes(1)) return new Sonuc(SonucTuru.Hata, Mesaj: mevcut.Hata);
                _isler.TryRemove(anahtar, out _);
            }
            else if (!mevcut.Bitti)
            {
                return new Sonuc(SonucTuru.Hazirlaniyor, Ilerleme: mevcut.Ilerleme);
            }
        }
        if (_ffprobe is null || _ffmpeg is null)
        {
            // ffmpeg yok: tarayıcı dostu uzantılar doğrudan verilir; diğerleri için hata döner.
            return uzanti is ".mp4" or ".m4v" or ".webm"
                ? new Sonuc(SonucTuru.Dosya, kaynak, icerikTuru)
                : new Sonuc(SonucTuru.Hata, Mesaj: "Bu video biçimi tarayıcıda önizlenemiyor (ffmpeg bulunamadı).");
        }
        var ince = await Incele(kaynak, anahtar, iptal);
        if (ince is null) return new Sonuc(SonucTuru.Hata, Mesaj: "Video okunamadı (bozuk ya da desteklenmeyen dosya).");

        // H.264 counts as playable only in 4:2:0 8-bit pixel formats; for example an H.264 stream
        // in yuv422p10le fails here and is fully re-encoded.
        var goruntuUygun = ince.Goruntu is not null && TarayiciGoruntu.Contains(ince.Goruntu)
            && (ince.Goruntu != "h264" || ince.PikselBicimi is "yuv420p" or "yuvj420p")
            && !Saydam(ince.PikselBicimi);
        var sesUygun = ince.Ses is null || TarayiciSes.Contains(ince.Ses);
        // ffprobe names MP4 and MOV with one shared container name, so a .mov holding H.264 and
        // AAC is served directly as video/mp4. A file whose container name mentions webm is served
        // directly only when its extension is .webm.
        var kapUygun = ince.Kap is not null
            && (ince.Kap.Contains("mp4") || ince.Kap.Contains("mov")
                || (ince.Kap.Contains("webm") && uzanti == ".webm"));
        if (goruntuUygun && sesUygun && kapUygun)
            return new Sonuc(SonucTuru.Dosya, kaynak,
                ince.Kap.Contains("webm") && uzanti == ".webm" ? "video/webm" : "video/mp4");

        var yeni = new Is();
        // Another request may have added a job for the same key between the check above and here;
        // that job is reported instead.
        if (!_isler.TryAdd(anahtar, yeni)) return new Sonuc(SonucTuru.Hazirlaniyor);
        // The stream is copied only when it is H.264 that already passed the checks above. A VP9
        // stream in an MXF, for example, is still re-encoded to H.264.
        _ = Task.Run(() => Donustur(kaynak, anahtar, ince, goruntuUygun && ince.Goruntu == "h264", yeni));
        return new Sonuc(SonucTuru.Hazirlaniyor);
    }

    /// <summary>Piksel biçimi alfa kanalı taşıyorsa true; bu dosyalar alfayı korumak için WebM (VP9) yoluna gider.</summary>
    private static bool Saydam(string? pf)
        => pf is not null && (pf.StartsWith("yuva", StringComparison.Ordinal)
            || pf.Contains("rgba") || pf.Contains("argb") || pf.Contains("bgra") || pf.Contains("abgr")
            || pf.StartsWith("gbrap", StringComparison.Ordinal) || pf.StartsWith("ya", StringComparison.Ordinal)
            || pf.Contains("pal8"));

    private static string Anahtar(FileInfo f)
    {
        var imza = f.FullName.ToUpperInvariant() + "|" + f.Length.ToString(CultureInfo.InvariantCulture) + "|"
            + f.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(imza)), 0, 12).ToLowerInvariant();
    }

    private async Task<Inceleme?> Incele(string kaynak, string anahtar, CancellationToken iptal)
    {
        // The 20-second limit below ends in the generic catch, so a probe that times out is also
        // cached as a failure.
        if (_incelemeler.TryGetValue(anahtar, out var onceki)) return onceki; // Başarısız sonuç da önbellekte kalır ve aynı boş dosyayı saniyede bir okumaz.
        Inceleme? sonuc = null;
        try
        {
            var psi = new ProcessStartInfo(_ffprobe!)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            foreach (var a in new[] { "-v", "error", "-show_format", "-show_streams", "-of", "json", kaynak })
                psi.ArgumentList.Add(a);
            using (var p = Process.Start(psi)!)
            {
                using var zaman = CancellationTokenSource.CreateLinkedTokenSource(iptal);
                zaman.CancelAfter(TimeSpan.FromSeconds(20));
                // Standard error is drained while standard output is read, so ffprobe cannot block
                // on a full error pipe.
                var hataOku = p.StandardError.ReadToEndAsync(zaman.Token);
                var json = await p.StandardOutput.ReadToEndAsync(zaman.Token);
                await p.WaitForExitAsync(zaman.Token);
                await hataOku;
                using var belge = JsonDocument.Parse(json);
                var kok = belge.RootElement;
                var kap = kok.TryGetProperty("format", out var format) && format.TryGetProperty("format_name", out var kapAd) ? kapAd.GetString() : null;
                var sure = 0d;
                // When "format" is missing, `format` is a default element, and the ValueKind check
                // keeps the duration lookup from throwing.
                if (format.ValueKind == JsonValueKind.Object && format.TryGetProperty("duration", out var sureEl))
                    double.TryParse(sureEl.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out sure);
                string? goruntu = null, piksel = null, ses = null;
                var taramali = false;
                var genislik = 0;
                var yukseklik = 0;
                if (kok.TryGetProperty("streams", out var akislar))
                    foreach (var akis in akislar.EnumerateArray())
                    {
                        var tip = akis.TryGetProperty("codec_type", out var tipEl) ? tipEl.GetString() : null;
                        // Attached cover pictures are skipped, so only the first real video stream
                        // and the first audio stream are recorded.
                        var kapak = akis.TryGetProperty("disposition", out var dis) && dis.TryGetProperty("attached_pic", out var ap) && ap.GetInt32() == 1;
                        if (tip == "video" && goruntu is null && !kapak)
                        {
                            goruntu = akis.TryGetProperty("codec_name", out var ce) ? ce.GetString() : null;
                            piksel = akis.TryGetProperty("pix_fmt", out var pe) ? pe.GetString() : null;
                            genislik = akis.TryGetProperty("width", out var ge) ? ge.GetInt32() : 0;
                            yukseklik = akis.TryGetProperty("height", out var ye) ? ye.GetInt32() : 0;
                            var alan = akis.TryGetProperty("field_order", out var alanEl) ? alanEl.GetString() : null;
                            // Only these field orders mark interlaced video, which turns on
                            // deinterlacing in Donustur.
                            taramali = alan is "tt" or "bb" or "tb" or "bt";
                        }
                        else if (tip == "audio" && ses is null)
                            ses = akis.TryGetProperty("codec_name", out var se) ? se.GetString() : "bilinmiyor";
                    }
                // A file without a video stream yields null, and HazirlaAsync reports it as
                // unreadable.
                if (goruntu is not null)
                    sonuc = new Inceleme(kap, goruntu, piksel, ses, sure, taramali, genislik, yukseklik);
            }
        }
        catch (OperationCanceledException) when (iptal.IsCancellationRequested) { throw; }
        catch (Exception ex) { AppLog.Warn("Önizleme: ffprobe okunamadı: " + kaynak + " — " + ex.Message); }
        _incelemeler[anahtar] = sonuc;
        return sonuc;
    }

    private async Task Donustur(string kaynak, string anahtar, Inceleme ince, bool goruntuKopyala, Is durum)
    {
        var saydam = Saydam(ince.PikselBicimi);
        var uzanti = saydam ? ".webm" : ".mp4";
        var hedef = Path.Combine(_klasor, anahtar + uzanti);
        // The partial output has ".yariyor" in its name, so the cached-file lookup in HazirlaAsync
        // never sees it, and pruning can tell leftovers apart.
        var gecici = Path.Combine(_klasor, anahtar + ".yariyor" + uzanti);
        await _sira.WaitAsync();
        try
        {
            OnbellegiBudama();
            var args = new List<string>
            {
                "-hide_banner", "-nostdin", "-v", "error", "-y", "-i", kaynak,
                "-map", "0:v:0", "-map", "0:a:0?",
                "-sn", "-dn",
            };
            if (saydam)
            {
                // Alfa kanalı VP9 ile korunur; genişlik en fazla 960 piksele indirilir.
                args.AddRange(new[] { "-vf", "scale='min(960,iw)':-2:flags=bilinear,format=yuva420p",
                    "-c:v", "libvpx-vp9", "-deadline", "realtime", "-cpu-used", "8", "-row-mt", "1",
                    "-threads", "2", "-b:v", "1500k", "-auto-alt-ref", "0",
                    "-c:a", "libopus", "-b:a", "96k" });
            }
            else if (goruntuKopyala)
            {
                // H.264'in tekrar kodlanmasına gerek yok; sadece sesi MP4 uygun AAC'e çevir.
                args.AddRange(new[] { "-c:v", "copy", "-c:a", "aac", "-b:a", "160k", "-ac", "2",
                    "-movflags", "+faststart" });
            }
            else
            {
                // Height is capped at 540 with an even width kept in proportion, for example
                // 1920x1080 becomes 960x540, while a 480-line source keeps its size.
                var filtre = (ince.Taramali ? "bwdif=0:-1:1," : "") + "scale=-2:'min(540,ih)':flags=bilinear,format=yuv420p";
                args.AddRange(new[] { "-vf", filtre,
                    "-c:v", "libx264", "-preset", "veryfast", "-crf", "26", "-g", "50", "-threads", "2",
                    "-c:a", "aac", "-b:a", "128k", "-ac", "2", "-movflags", "+faststart" });
            }
            // "-progress pipe:1" writes key=value lines to standard output, which the loop below
            // reads to set progress.
            args.AddRange(new[] { "-avoid_negative_ts", "make_zero", "-progress", "pipe:1", "-nostats", gecici });

            var psi = new ProcessStartInfo(_ffmpeg!)
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            try { p.PriorityClass = ProcessPriorityClass.Idle; } catch { /* uygulanamasa da sorun yok */ }
            var hataMetni = new StringBuilder();
            // Error output is read in parallel so ffmpeg does not stall, and only about the first
            // 2000 characters are kept for the failure message.
            var hataOku = Task.Run(async () =>
            {
                string? l;
                while ((l = await p.StandardError.ReadLineAsync()) is not null)
                    if (hataMetni.Length < 2000) hataMetni.AppendLine(l);
            });
            string? satir;
            while ((satir = await p.StandardOutput.ReadLineAsync()) is not null)
            {
                if (ince.Sure > 0 && satir.StartsWith("out_time_us=", StringComparison.Ordinal)
                    && long.TryParse(satir.AsSpan(12), out var us) && us > 0)
                    durum.Ilerleme = Math.Clamp((us / 1_000_000.0) / ince.Sure, 0, 0.99);
            }
            await p.WaitForExitAsync();
            await hataOku;
            // A missing or empty output counts as a failure even when the exit code is 0.
            if (p.ExitCode != 0 || !File.Exists(gecici) || new FileInfo(gecici).Length == 0)
                throw new InvalidOperationException("ffmpeg çıkış kodu " + p.ExitCode + ": " + hataMetni.ToString().Trim());
            // The finished copy appears under its final name only after it is complete, so a
            // reader of that path never gets a half-written file.
            File.Move(gecici, hedef, true);
            durum.Ilerleme = 1;
            durum.Bitti = true;
            AppLog.Info("Önizleme kopyası hazır: " + kaynak + " → " + Path.GetFileName(hedef));
        }
        catch (Exception ex)
        {
            AppLog.Warn("Önizleme kopyası üretilemedi: " + kaynak + " — " + ex.Message);
            // Details go to the log and the caller gets a generic message; HataZamani starts the
            // one-minute window checked in HazirlaAsync.
            durum.Hata = "Bu video önizleme için hazırlanamadı.";
            durum.HataZamani = DateTime.UtcNow;
            try { if (File.Exists(gecici)) File.Delete(gecici); } catch { /* geçici kalsa da önbellek budama süpürür */ }
        }
        finally
        {
            _sira.Release();
            // Only successful jobs are removed; failed ones stay so their error is remembered.
            if (durum.Bitti) _isler.TryRemove(anahtar, out _);
        }
    }

    /// <summary>
    /// Deletes partial outputs older than six hours, then deletes finished copies, least recently
    /// accessed first, until the total fits the cap. For example, 16 GB in copies of 6, 6 and 4 GB
    /// drops the oldest 6 GB one and stops at 10 GB.
    /// </summary>
    private void OnbellegiBudama()
    {
        try
        {
            var dosyalar = new DirectoryInfo(_klasor).GetFiles();
            foreach (var gecici in dosyalar.Where(f => f.Name.Contains(".yariyor.") && DateTime.UtcNow - f.LastWriteTimeUtc > TimeSpan.FromHours(6)))
                try { gecici.Delete(); } catch { /* açık olabilir */ }
            var sirali = dosyalar.Where(f => !f.Name.Contains(".yariyor.") && f.Exists).OrderBy(f => f.LastAccessTimeUtc).ToList();
            var toplam = sirali.Sum(f => f.Length);
            foreach (var f in sirali)
            {
                if (toplam <= OnbellekSiniri) break;
                // Açık dosya silinemeyebilir; o zaman sıradakine geçilir.
                try { toplam -= f.Length; f.Delete(); } catch { /* kilitli */ }
            }
        }
        catch { /* önbellek klasoru erişilemez */ }
    }

    // Tarayıcılarda guvenilir çalan kaplar: MP4 (h264/av1/vp9), WebM (vp8/vp9/av1).
    // Gerisi (mpeg1video, mpeg2video, MXF içine ProRes/DNxHD/JPEG2000, MOV hap codec'ler) dönüştürülür.
    private static readonly HashSet<string> TarayiciGoruntu = new(StringComparer.OrdinalIgnoreCase) { "h264", "vp8", "vp9", "av1" };
    /// <summary>
    /// Audio codecs that can stay as they are when the video and container also pass.
    /// </summary>
    private static readonly HashSet<string> TarayiciSes = new(StringComparer.OrdinalIgnoreCase) { "aac", "mp3", "opus", "vorbis", "flac" };

    /// <summary>
    /// Dosya means serve Yol with content type Icerik, Hazirlaniyor carries Ilerleme, and Hata
    /// carries Mesaj.
    /// </summary>
    public enum SonucTuru { Dosya, Hazirlaniyor, Hata }

    public sealed record Sonuc(SonucTuru Tur, string? Yol = null, string? Icerik = null, double Ilerleme = 0, string? Mesaj = null);

    /// <summary>
    /// Probe summary of the first video stream and first audio stream; Sure is in seconds and is 0
    /// when ffprobe gives no duration.
    /// </summary>
    private sealed record Inceleme(string? Kap, string Goruntu, string? PikselBicimi, string? Ses,
        double Sure, bool Taramali, int Genislik, int Yukseklik);

    /// <summary>
    /// State shared between the request path and the background conversion: Donustur writes
    /// progress, the error text and time, and the finished flag, and HazirlaAsync reads them.
    /// </summary>
    private sealed class Is
    {
        public double Ilerleme;
        public string? Hata;
        public bool Bitti;
        public DateTime HataZamani;
    }
}
