using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using LanviTec.App.Helpers;
using LanviTec.App.Services;

namespace LanviTec.App.Core.Media;

/// <summary>
/// Saydam (alfa kanallı) logo ve KJ videolarının kırpılmış kopyası: karenin çoğu saydamsa yalnız
/// görünen bölge ayrı bir dosyaya kesilir, motor da kopyayı özgün kare boyutuna saydam dolguyla
/// (FILTER pad) geri yerleştirir. Görüntü aynı kalır, çözülen alan küçülür.
/// </summary>
public static class AlphaClipOptimizer
{
    /// <summary>Hazır kopya ve onu özgün yerine koyan motor parametresi.</summary>
    public sealed class Clip
    {
        public string Path { get; init; } = "";
        public string PlaceArgs { get; init; } = "";
    }

    /// <summary>Görünen bölge karenin bu oranından büyükse kopya değmez.</summary>
    const double MaxUsefulAreaRatio = 0.8;

    static readonly ConcurrentDictionary<string, Task<Clip?>> Jobs = new(StringComparer.OrdinalIgnoreCase);

    public static string CopyDirectory => System.IO.Path.Combine(AppPaths.EngineMediaDirectory, "kirpilmis");

    /// <summary>Kaynağın (yol, boyut, değişme zamanı) kopya adı; dosya değişince ad da değişir. Dosya yoksa null.</summary>
    static string? CopyPathFor(string source)
    {
        try
        {
            var f = new FileInfo(source);
            if (!f.Exists) return null;
            var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes($"{f.FullName.ToLowerInvariant()}|{f.Length}|{f.LastWriteTimeUtc.Ticks}")))[..16];
            return System.IO.Path.Combine(CopyDirectory, System.IO.Path.GetFileNameWithoutExtension(f.Name) + "-" + hash + ".mov");
        }
        catch { return null; }
    }

    /// <summary>Hazır kopya varsa onu ve önünde boşlukla yerleştirme parametresini, yoksa kaynağın kendisini verir; kopya üretmez.</summary>
    public static (string Source, string Place, bool Optimized) ResolveForPlay(string source)
    {
        var clip = Ready(source);
        return clip == null ? (source, "", false) : (clip.Path, " " + clip.PlaceArgs, true);
    }

    static Clip? Ready(string source)
    {
        var copy = string.IsNullOrWhiteSpace(source) ? null : CopyPathFor(source);
        try
        {
            if (copy == null || !File.Exists(copy) || !File.Exists(copy + ".yer")) return null;
            return new Clip { Path = copy, PlaceArgs = File.ReadAllText(copy + ".yer").Trim() };
        }
        catch { return null; }
    }

    /// <summary>Kopyayı gerekirse üretir (aynı kaynak için tek iş). Saydam değilse, görünen alan
    /// büyükse ya da üretilemezse null; sonuç oturum boyunca saklanır.</summary>
    public static Task<Clip?> EnsureAsync(string source)
    {
        var copy = string.IsNullOrWhiteSpace(source) ? null : CopyPathFor(source);
        if (copy == null) return Task.FromResult<Clip?>(null);
        return Jobs.GetOrAdd(copy, _ => Task.Run(() => CreateAsync(source, copy)));
    }

    static async Task<Clip?> CreateAsync(string source, string copy)
    {
        if (Ready(source) is { } ready) return ready;
        try
        {
            var (code, info, _) = await FfmpegTools.RunAsync(FfmpegTools.Ffprobe,
                ["-v", "error", "-select_streams", "v:0", "-show_entries", "stream=width,height,pix_fmt", "-of", "csv=p=0", source], 30);
            var p = info.Trim().Split(',');
            if (code != 0 || p.Length < 3 || !int.TryParse(p[0], out int w) || !int.TryParse(p[1], out int h) || !HasAlpha(p[2]))
                return null;

            var (_, _, log) = await FfmpegTools.RunAsync(FfmpegTools.Ffmpeg,
                ["-hide_banner", "-nostdin", "-i", source, "-vf", "alphaextract,bbox=min_val=8", "-f", "null", "-"], 600);
            if (Crop(log, w, h) is not { } c) return null;

            Directory.CreateDirectory(CopyDirectory);
            var temp = copy + ".tmp.mov";
            var (enc, _, err) = await FfmpegTools.RunAsync(FfmpegTools.Ffmpeg,
            [
                "-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-i", source, "-map", "0:v:0", "-map", "0:a?",
                "-vf", $"crop={c.W}:{c.H}:{c.X}:{c.Y}", "-c:v", "prores_ks", "-profile:v", "4", "-pix_fmt", "yuva444p10le",
                "-c:a", "copy", temp,
            ], 1800);
            if (enc != 0 || !File.Exists(temp))
            {
                try { File.Delete(temp); } catch { }
                Logging.AppLog.Warn("Kırpılmış kopya üretilemedi: " + System.IO.Path.GetFileName(source) + " " + err.Trim());
                return null;
            }
            File.Move(temp, copy, true);
            var place = $"FILTER \"pad={w}:{h}:{c.X}:{c.Y}:color=black@0\"";
            File.WriteAllText(copy + ".yer", place);
            return new Clip { Path = copy, PlaceArgs = place };
        }
        catch (Exception ex)
        {
            Logging.AppLog.Warn(ex, "Kırpılmış kopya üretilemedi: " + System.IO.Path.GetFileName(source));
            return null;
        }
    }

    /// <summary>Alfa kanalı taşıyan piksel biçimi mi (yuva*, gbrap*, argb/rgba/bgra/abgr, rgba64/bgra64, ya*).</summary>
    public static bool HasAlpha(string pixFmt)
    {
        var f = (pixFmt ?? "").Trim().ToLowerInvariant();
        return f.StartsWith("yuva") || f.StartsWith("gbrap") || f.StartsWith("rgba64") || f.StartsWith("bgra64") || f.StartsWith("ya")
               || f is "argb" or "rgba" or "bgra" or "abgr";
    }

    /// <summary>
    /// Tüm karelerin görünen bölgelerinin birleşimi (bbox günlüğünden), çift sayılara genişletilmiş.
    /// Hiç görünen piksel yoksa ya da bölge karenin %80'inden büyükse null.
    /// </summary>
    public static (int X, int Y, int W, int H)? Crop(string bboxLog, int width, int height)
    {
        int x1 = int.MaxValue, y1 = int.MaxValue, x2 = -1, y2 = -1;
        foreach (Match m in Regex.Matches(bboxLog ?? "", @"x1:(\d+) x2:(\d+) y1:(\d+) y2:(\d+)"))
        {
            x1 = Math.Min(x1, int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            x2 = Math.Max(x2, int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
            y1 = Math.Min(y1, int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
            y2 = Math.Max(y2, int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture));
        }
        if (x2 < 0 || width <= 0 || height <= 0) return null;
        // ProRes wants even sizes: the start moves down to even, the end up to odd, within the frame.
        x1 -= x1 % 2; y1 -= y1 % 2;
        x2 = Math.Min(width - 1, x2 | 1); y2 = Math.Min(height - 1, y2 | 1);
        int w = x2 - x1 + 1, h = y2 - y1 + 1;
        if ((double)w * h > MaxUsefulAreaRatio * width * height) return null;
        return (x1, y1, w, h);
    }
}
