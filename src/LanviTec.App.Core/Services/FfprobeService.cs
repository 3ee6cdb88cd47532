/*
 * Runs ffprobe with JSON output on a media file and maps its first video stream, first audio
 * stream and format section onto a MediaAnalysisResult. AnalyzeAsync gets the text from
 * FfmpegTools.RunAsync with a 30 s limit, then reads fields through Str, Num and Rate, which turn
 * absent or non-string values into "" or 0. The media type is chosen last, once the video codec
 * and duration are known.
 */
using System.Globalization;
using System.Text.Json;
using LanviTec.App.Models;

namespace LanviTec.App.Services;

/// <summary>ffprobe ile medya dosyası çözümlemesi.</summary>
public sealed class FfprobeService
{
    /// <summary>Çözümlenen dosya; kütüphaneye <see cref="MediaFile"/> olarak yazılır.</summary>
    public sealed class MediaAnalysisResult : MediaFile
    {
    }

    /// <summary>
    /// These codecs count as image only with a duration of at most 0.1 s, so a 2 s animated gif
    /// stays "video".
    /// </summary>
    static readonly HashSet<string> ImageCodecs = new(StringComparer.OrdinalIgnoreCase) { "png", "mjpeg", "bmp", "gif", "webp", "tiff" };

    /// <summary>Dosyanın süresini, boyutunu, kare hızını ve kodeklerini okur. ffprobe açamazsa hata,
    /// 30 sn'de bitmezse "zaman aşımı" iletili hata atar.</summary>
    public async Task<MediaAnalysisResult> AnalyzeAsync(string path)
    {
        var (code, output, error) = await FfmpegTools.RunAsync(FfmpegTools.Ffprobe,
            ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", path], 30);
        if (code != 0)
            throw new InvalidDataException("ffprobe dosyayı açamadı: " + error.Trim());

        using var doc = JsonDocument.Parse(output);
        var root = doc.RootElement;
        var r = new MediaAnalysisResult { FilePath = path, FileName = Path.GetFileName(path) };
        // Without "streams" the list is empty; FirstOrDefault then gives a default element whose
        // kind is not Object, so the checks below skip it.
        var streams = root.TryGetProperty("streams", out var s) ? s.EnumerateArray().ToList() : [];
        var video = streams.FirstOrDefault(x => Str(x, "codec_type") == "video");
        var audio = streams.FirstOrDefault(x => Str(x, "codec_type") == "audio");
        if (video.ValueKind == JsonValueKind.Object)
        {
            r.VideoCodec = Str(video, "codec_name");
            r.Width = video.TryGetProperty("width", out var w) ? w.GetInt32() : 0;
            r.Height = video.TryGetProperty("height", out var h) ? h.GetInt32() : 0;
            // If avg_frame_rate is "0/0", Rate gives 0 and r_frame_rate is used instead.
            r.Fps = Rate(Str(video, "avg_frame_rate")) is > 0 and var avg ? avg : Rate(Str(video, "r_frame_rate"));
        }
        if (audio.ValueKind == JsonValueKind.Object)
            r.AudioCodec = Str(audio, "codec_name");
        if (root.TryGetProperty("format", out var format))
        {
            r.DurationSeconds = Num(Str(format, "duration"));
            if (format.TryGetProperty("tags", out var tags) && Str(tags, "title") is { Length: > 0 } title)
                r.Title = title;
        }
        // A single still frame (png/jpeg…) is an image; no picture at all is audio.
        r.MediaType = video.ValueKind != JsonValueKind.Object ? "audio"
            : ImageCodecs.Contains(r.VideoCodec ?? "") && r.DurationSeconds <= 0.1 ? "image" : "video";
        return r;
    }

    /// <summary>
    /// Numbers and other non-string values also give "".
    /// </summary>
    static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    static double Num(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>"30000/1001" gibi oranı sayıya çevirir; "0/0" 0 olur.</summary>
    static double Rate(string s)
    {
        var p = s.Split('/');
        // "30000/1001" gives about 29.97 and "25" gives 25; "0/0" has a zero denominator, so it
        // falls back to parsing the whole string, which fails and gives 0.
        return p.Length == 2 && Num(p[1]) > 0 ? Num(p[0]) / Num(p[1]) : Num(s);
    }
}
