using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using LanviTec.App.Services;

namespace LanviTec.App.Core.Media;

/// <summary>Bir dosyanın EBU R128 ölçümü: ortalama ses yüksekliği (LUFS) ve gerçek tepe (dBTP).</summary>
public sealed record LoudnessResult(double Integrated, double TruePeak);

/// <summary>
/// Dosyaları ffmpeg'in ebur128 süzgeciyle önceden ölçer ve yayında hedef ses yüksekliğine getiren
/// kazancı verir. Ölçümler dosya yolu, boyutu ve değişme zamanıyla saklanır; dosya değişince yeniden ölçülür.
/// </summary>
public static class LoudnessAnalyzer
{
    static readonly ConcurrentDictionary<string, Task<LoudnessResult?>> Measurements = new(StringComparer.OrdinalIgnoreCase);

    static string? Key(string? path)
    {
        try
        {
            var f = new FileInfo(path ?? "");
            return f.Exists ? $"{f.FullName}|{f.Length}|{f.LastWriteTimeUtc.Ticks}" : null;
        }
        catch { return null; }
    }

    /// <summary>Dosya ölçülmediyse ölçümü başlatır; aynı dosya için tek ölçüm çalışır.</summary>
    public static Task<LoudnessResult?> EnsureAsync(string path)
    {
        var key = Key(path);
        return key == null ? Task.FromResult<LoudnessResult?>(null) : Measurements.GetOrAdd(key, _ => Task.Run(() => MeasureAsync(path)));
    }

    /// <summary>
    /// Doğrusal kazanç: hedefe çıkaran kazanç, gerçek tepe <paramref name="maxTruePeak"/>'i aşmayacak
    /// kadar kısılır. Ölçüm yoksa (henüz bitmediyse ya da ölçülemediyse) ya da dosya sessizse 1 ve
    /// sonuç null ya da ölçüm.
    /// </summary>
    public static double GainFor(string? path, double targetLufs, double maxTruePeak, out LoudnessResult? result)
    {
        result = null;
        var key = Key(path);
        if (key == null || !Measurements.TryGetValue(key, out var task) || !task.IsCompletedSuccessfully || task.Result == null)
            return 1.0;
        result = task.Result;
        return Gain(result, targetLufs, maxTruePeak);
    }

    /// <summary>dB cinsinden hedef farkı, tepe sınırıyla; -70 LUFS altı sessiz sayılır ve kazanç 1 kalır.</summary>
    public static double Gain(LoudnessResult r, double targetLufs, double maxTruePeak)
    {
        if (!double.IsFinite(r.Integrated) || r.Integrated <= -70) return 1.0;
        var db = targetLufs - r.Integrated;
        if (double.IsFinite(r.TruePeak) && r.TruePeak + db > maxTruePeak) db = maxTruePeak - r.TruePeak;
        return Math.Pow(10, db / 20);
    }

    static async Task<LoudnessResult?> MeasureAsync(string path)
    {
        try
        {
            var (code, _, log) = await FfmpegTools.RunAsync(FfmpegTools.Ffmpeg,
                ["-hide_banner", "-nostats", "-nostdin", "-i", path, "-vn", "-af", "ebur128=peak=true", "-f", "null", "-"], 1800);
            return code == 0 ? Parse(log) : null;
        }
        catch { return null; }
    }

    /// <summary>ebur128'in özet bölümünden I ve gerçek tepeyi okur; özet yoksa null.</summary>
    public static LoudnessResult? Parse(string log)
    {
        int summary = log.LastIndexOf("Summary:", StringComparison.Ordinal);
        if (summary < 0) return null;
        var s = log[summary..];
        var i = Regex.Match(s, @"I:\s*(-?[\d.]+|-inf)\s*LUFS");
        var peak = Regex.Match(s, @"True peak:\s*Peak:\s*(-?[\d.]+|-inf)\s*dBFS");
        if (!i.Success) return null;
        return new LoudnessResult(Num(i.Groups[1].Value), peak.Success ? Num(peak.Groups[1].Value) : double.NaN);
    }

    static double Num(string s) => s == "-inf" ? double.NegativeInfinity : double.Parse(s, CultureInfo.InvariantCulture);
}
