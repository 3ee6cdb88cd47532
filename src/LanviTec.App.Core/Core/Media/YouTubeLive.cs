using System.Collections.Concurrent;
using System.Globalization;
using LanviTec.App.Services;
using YoutubeExplode;

namespace LanviTec.App.Core.Media;

/// <summary>
/// Web'den alınan canlı yayın ve videolar. Motor adındaki önek nasıl oynatılacağını söyler:
/// "yt:" YouTube sayfası (canlı), "stream:" sayfadan alınmış canlı akış, "vod:" sayfadan alınmış
/// kayıtlı video; alındığı sayfa kaynak biçiminde "page:" önekiyle durur.
/// </summary>
public static class YouTubeLive
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    static readonly ConcurrentDictionary<string, (string Url, string? Title, DateTime At)> Prepared = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>YouTube'un HLS adresi birkaç saat geçerlidir; bir saatten eskisi yeniden alınır.</summary>
    static readonly TimeSpan PreparedLifetime = TimeSpan.FromHours(1);

    public static bool IsYouTubeItem(string? engineName) => Rest(engineName, "yt:") != null;
    public static bool IsVodItem(string? engineName) => Rest(engineName, "vod:") != null;

    /// <summary>Öğenin izlenecek adresi: yt: için YouTube sayfası, stream:/vod: için medya adresi; başka öğede null.</summary>
    public static string? WatchUrlOf(string? engineName) =>
        Rest(engineName, "yt:") ?? Rest(engineName, "stream:") ?? Rest(engineName, "vod:");

    /// <summary>Medyanın alındığı sayfa ("page:" kaynak biçiminden); yoksa null.</summary>
    public static string? PageOf(string? sourceFormat) => Rest(sourceFormat, "page:");

    public static bool IsYouTubeUrl(string? url) =>
        Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
        && (u.Host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase)
            || u.Host.Equals("youtube.com", StringComparison.OrdinalIgnoreCase)
            || u.Host.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase));

    public static bool IsHls(string? url) => (url ?? "").Contains(".m3u8", StringComparison.OrdinalIgnoreCase);

    static string? Rest(string? value, string prefix)
    {
        var s = (value ?? "").Trim();
        return s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && s.Length > prefix.Length ? s[prefix.Length..].Trim() : null;
    }

    /// <summary>
    /// Motora verilecek akış adresi. YouTube sayfasında canlı yayının HLS adresi ve başlığı alınır
    /// (bir saat saklanır; <paramref name="reopen"/> yeniden alır); sayfadan alınmış medya adresi
    /// olduğu gibi döner. Alınamazsa adres null, hata metni dolu.
    /// </summary>
    public static async Task<(string? StreamUrl, string? Title, string? Error)> PrepareAsync(string watchUrl, bool reopen)
    {
        if (string.IsNullOrWhiteSpace(watchUrl)) return (null, null, "Adres boş.");
        if (!IsYouTubeUrl(watchUrl)) return (watchUrl, null, null);
        if (!reopen && Prepared.TryGetValue(watchUrl, out var p) && DateTime.UtcNow - p.At < PreparedLifetime)
            return (p.Url, p.Title, null);
        try
        {
            var yt = new YoutubeClient();
            var video = await yt.Videos.GetAsync(watchUrl);
            var hls = await yt.Videos.Streams.GetHttpLiveStreamUrlAsync(video.Id);
            Prepared[watchUrl] = (hls, video.Title, DateTime.UtcNow);
            return (hls, video.Title, null);
        }
        catch (Exception ex)
        {
            return (null, null, "YouTube canlı yayını alınamadı: " + ex.Message);
        }
    }

    /// <summary>Adres yanıt veriyor mu (süresi dolmuş imzalı adresler 403/404 döner).</summary>
    public static async Task<bool> IsUrlAliveAsync(string url)
    {
        try
        {
            using var head = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
            if (head.IsSuccessStatusCode) return true;
            // Some media servers refuse HEAD; a GET that only reads the headers decides then.
            if (head.StatusCode != System.Net.HttpStatusCode.MethodNotAllowed) return false;
            using var get = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            return get.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Sayfada bulunan medya adreslerinden oynatılacak olanı seçer: http(s) olmayanlar (blob:, data:)
    /// atlanır, HLS listeleri öne alınır, sonra sayfadaki sırayla yanıt veren ilk adres. Yoksa null.
    /// </summary>
    public static async Task<string?> PickPageMediaAsync(IEnumerable<string>? urls)
    {
        var candidates = (urls ?? [])
            .Select(u => (u ?? "").Trim())
            .Where(u => u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            .Distinct()
            .OrderBy(u => IsHls(u) ? 0 : 1);
        foreach (var url in candidates)
            if (await IsUrlAliveAsync(url)) return url;
        return null;
    }

    /// <summary>Medyanın süresi (ffprobe); canlı akışta ya da okunamazsa null.</summary>
    public static async Task<double?> ProbeDurationAsync(string media)
    {
        try
        {
            var (code, output, _) = await FfmpegTools.RunAsync(FfmpegTools.Ffprobe,
                ["-v", "error", "-show_entries", "format=duration", "-of", "default=nw=1:nk=1", media], 30);
            return code == 0 && double.TryParse(output.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0 ? d : null;
        }
        catch { return null; }
    }
}
