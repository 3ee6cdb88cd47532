using System.Text.RegularExpressions;
using LanviTec.App.Services;

namespace LanviTec.App.Core.Streaming;

/// <summary>Yayın hedefi yardımcıları: günlüğe yazılan adreslerde yayın anahtarı ve parolalar gizlenir;
/// motordaki çıkışın ve platformdaki yayının sağlığı denetlenir.</summary>
public static class StreamHealth
{
    /// <summary>Kullanıcı bilgisi, sorgu değerleri ve RTMP'de uygulama yolundan sonraki anahtar "***" olur:
    /// rtmp://a.rtmp.youtube.com/live2/ANAHTAR → rtmp://a.rtmp.youtube.com/live2/***.</summary>
    public static string MaskUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return "";
        var m = Regex.Match(url, @"^([a-z][a-z0-9+.-]*://)([^@/?#]*@)?([^/?#]*)([^?#]*)(\?[^#]*)?(#.*)?$", RegexOptions.IgnoreCase);
        if (!m.Success) return url;
        var path = m.Groups[4].Value;
        if (m.Groups[1].Value.StartsWith("rtmp", StringComparison.OrdinalIgnoreCase))
        {
            // rtmp://sunucu/uygulama/anahtar: ilk bölümden sonrası anahtardır.
            var second = path.Length > 1 ? path.IndexOf('/', 1) : -1;
            if (second >= 0 && second < path.Length - 1) path = path[..(second + 1)] + "***";
        }
        var query = Regex.Replace(m.Groups[5].Value, @"([?&][^=&]*=)[^&]*", "$1***");
        return m.Groups[1].Value + (m.Groups[2].Success ? "***@" : "") + m.Groups[3].Value + path + query + m.Groups[6].Value;
    }

    /// <summary>Motorun "INFO kanal" yanıtında verilen porttaki çıkışın (&lt;port_N&gt;) kare sayacı; çıkış yoksa null.</summary>
    public static long? ParseConsumerFrame(string? info, int port)
    {
        var m = Regex.Match(info ?? "", $@"<port_{port}>(.*?)</port_{port}>", RegexOptions.Singleline);
        if (!m.Success) return null;
        var f = Regex.Match(m.Groups[1].Value, @"<frame>\s*(\d+)\s*</frame>");
        return f.Success && long.TryParse(f.Groups[1].Value, out var frame) ? frame : null;
    }

    static readonly HttpClient Http = new();

    /// <summary>
    /// Yayının platformda görünüp görünmediğini denetler. HLS adresinde (.m3u8) liste indirilir ve
    /// <paramref name="hls"/> ile tazeliğine bakılır (ana listede ilk alt liste izlenir); başka
    /// adreslerde ffmpeg yayından <paramref name="readSeconds"/> sn okur. Her iş
    /// <paramref name="timeoutSeconds"/> sn ile sınırlıdır.
    /// </summary>
    public static async Task<(bool Ok, string Reason)> ProbeAsync(string ffmpegPath, string url, HlsFreshnessTracker hls, int readSeconds, int timeoutSeconds)
    {
        try
        {
            if (Regex.IsMatch(url, @"^https?://", RegexOptions.IgnoreCase) && url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase))
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                var text = await Http.GetStringAsync(url, cts.Token);
                if (text.Contains("#EXT-X-STREAM-INF", StringComparison.Ordinal))
                {
                    var variant = text.Split('\n', StringSplitOptions.TrimEntries).FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#'));
                    if (variant == null) return (false, "HLS ana listesinde alt liste yok");
                    text = await Http.GetStringAsync(new Uri(new Uri(url), variant), cts.Token);
                }
                return hls.Check(text, DateTime.UtcNow);
            }

            var (code, _, err) = await FfmpegTools.RunAsync(ffmpegPath,
                ["-hide_banner", "-nostdin", "-loglevel", "error", "-t", readSeconds.ToString(), "-i", url, "-f", "null", "-"], timeoutSeconds);
            var last = err.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
            return code == 0 ? (true, "") : (false, Engine.Amcp.MaskSecrets(last ?? $"ffmpeg çıkış kodu {code}"));
        }
        // RunAsync reports its timeout as TimeoutException; the HLS download's as cancellation.
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException) { return (false, $"yayın {timeoutSeconds} sn'de okunamadı"); }
        catch (Exception ex) { return (false, ex.Message); }
    }
}
