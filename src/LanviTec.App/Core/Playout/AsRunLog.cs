using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LanviTec.App.Core.Logging;

namespace LanviTec.App.Core.Playout;

/// <summary>Yayın kaydı (as-run): oynatma hattı neyin ne zaman yayına çıktığını, atlandığını ya da
/// kaldırıldığını günde bir TSV dosyasına yazar.
///
/// Kayıt hiçbir zaman oynatıyı kesmez: yazılamadı diye yayın durmaz (bkz. aşağıdaki Write).</summary>
public static class AsRunLog
{
    public const string EventStarted = "YAYINA ÇIKTI";
    public const string EventSkipped = "ATLANDI";
    public const string EventFiller = "DOLGU";
    public const string EventRecovered = "TOPARLANDI";
    public const string EventFault = "ARIZA";
    public const string EventStopped = "DURDURULDU";
    public const string EventRemote = "WEB MÜDAHALE";
    public const string EventEnded = "BİTTİ";
    public const string EventGraphicOn = "GRAFİK YAYINDA";
    public const string EventGraphicOff = "GRAFİK KALDIRILDI";
    public const string EventBannerAd = "REKLAM BANDI";
    public const string EventPromo = "PROMO";

    /// <summary>
    /// Write can be called from several threads; the lock keeps creation, header and line for one
    /// file together.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>Kayıt klasörü; boşsa kayıt yazılmaz.</summary>
    public static string? Directory { get; set; }

    /// <summary>Bir satır ekler. Yazma hatası yayını durdurmaz, yalnız uyarı olarak günlüğe düşer.</summary>
    public static void Write(string evt, string title, string? category = null, double? durationSeconds = null, string? filePath = null, string? note = null)
    {
        try
        {
            // With no folder set, logging is off and the call does nothing.
            if (string.IsNullOrWhiteSpace(Directory)) return;
            // Local time sets both the file name and the date/time columns, so one day's events
            // share one file.
            var now = DateTime.Now;
            var file = Path.Combine(Directory, now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".tsv");
            var line = string.Join('\t', now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                now.ToString("HH:mm:ss", CultureInfo.InvariantCulture), Clean(evt), Clean(title), Clean(category),
                durationSeconds is { } d ? d.ToString("0.0", CultureInfo.InvariantCulture) : "", Clean(filePath), Clean(note));
            lock (Sync)
            {
                System.IO.Directory.CreateDirectory(Directory);
                var fresh = !File.Exists(file);
                using var fs = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                // Only a new file gets a UTF-8 BOM; appends to an existing file leave it out so no
                // BOM lands mid-file.
                using var sw = new StreamWriter(fs, new UTF8Encoding(fresh));
                if (fresh) sw.WriteLine("Tarih\tSaat\tOlay\tBaşlık\tKategori\tSüre (sn)\tDosya\tNot");
                sw.WriteLine(line);
            }
        }
        catch (Exception ex) { AppLog.Warn(ex, "Yayın kaydı yazılamadı."); }
    }

    /// <summary>TSV olduğu için ayırıcı sekme; alandaki sekme/satır boşluğa çevrilir.</summary>
    private static string Clean(string? value) =>
        string.IsNullOrEmpty(value) ? "" : value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
}

/// <summary>Bir dosyadaki tek ses izinin özeti: sıra, kodek, kanal sayısı, kanal düzeni, dil ve başlık.</summary>
public sealed record AudioStreamInfo(int Order, string Codec, int Channels, string Layout, string Language, string Title)
{
    public string Describe()
    {
        var t = string.IsNullOrWhiteSpace(Title) ? "" : $" \"{Title}\"";
        // "und" is the undefined language tag and is not shown.
        var lang = string.IsNullOrWhiteSpace(Language) || Language == "und" ? "" : $" [{Language}]";
        var layout = string.IsNullOrWhiteSpace(Layout) ? $"{Channels} kanal" : $"{Layout}, {Channels} kanal";
        // Order is zero-based; the label shows it from 1.
        return $"İz {Order + 1}: {Codec.ToUpperInvariant()} ({layout}){lang}{t}";
    }
}

/// <summary>Ses yönlendirme: oynatılan dosyanın ses izi ve kanal eşlemesi, mikser (limitör, ducking) ve
/// anons mikrofonu için CasparCG komutları.</summary>
public static class AudioRouting
{
    /// <summary>Kanal eşlemesinde seçilebilecek en yüksek kaynak kanal numarası.</summary>
    public const int MaxSourceChannels = 16;

    /// <summary>
    /// One or two digits on each side of a colon, spaces allowed, e.g. " 3 : 4 ".
    /// </summary>
    private static readonly Regex MapRegex = new(@"^\s*(\d{1,2})\s*:\s*(\d{1,2})\s*$", RegexOptions.Compiled);

    /// <summary>"sol:sağ" biçimindeki eşlemeyi çözer; iki kanal da 1..MaxSourceChannels aralığında olmalı.</summary>
    public static bool TryParseMap(string? map, out int left, out int right)
    {
        left = right = 0;
        var m = MapRegex.Match(map ?? "");
        if (!m.Success) return false;
        left = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        right = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        // On a range failure the parsed values stay in left/right even though false is returned.
        return left is >= 1 and <= MaxSourceChannels && right is >= 1 and <= MaxSourceChannels;
    }

    /// <summary>AF filtre dizesi: ses izi (0-63) ve kanal eşlemesi; ikisi de yoksa null.</summary>
    public static string? FilterSpec(int stream, string? map)
    {
        var specs = new List<string>();
        // Stream indices outside 0..63 are dropped instead of rejected, so the map alone can still
        // be sent.
        if (stream is >= 0 and <= 63)
            specs.Add("selvabex_audio_stream=" + stream.ToString(CultureInfo.InvariantCulture));
        if (TryParseMap(map, out var l, out var r))
            specs.Add("selvabex_audio_map=" + l.ToString(CultureInfo.InvariantCulture) + ":" + r.ToString(CultureInfo.InvariantCulture));
        return specs.Count == 0 ? null : string.Join(",", specs);
    }

    /// <summary>PLAY satırına eklenecek AF parçası; yalnız dosya kaynakları için, yoksa boş.</summary>
    public static string CommandArgs(LanviTec.App.Models.PlaylistItem? item)
    {
        if (item == null) return "";
        // An empty source type counts as "file"; live or other sources get no audio filter.
        if (!string.Equals(string.IsNullOrWhiteSpace(item.SourceType) ? "file" : item.SourceType, "file", StringComparison.OrdinalIgnoreCase)) return "";
        var spec = FilterSpec(item.AudioStream, item.AudioMap);
        return spec == null ? "" : " AF \"" + spec + "\"";
    }

    /// <summary>
    /// One to two decimals with a point: -3 → "-3.0", -1.25 → "-1.25".
    /// </summary>
    public static string Db(double v) => v.ToString("0.0#", CultureInfo.InvariantCulture);

    /// <summary>Kanal limitörü: tavan -20..0 dB arasında sınırlanır.</summary>
    public static string LimiterCommand(LanviTec.App.Models.AudioLoudnessSettings s) =>
        s.LimiterEnabled ? "MIXER 1 LIMITER " + Db(Math.Clamp(s.LimiterCeilingDb, -20, 0)) + " 200" : "MIXER 1 LIMITER OFF";

    /// <summary>Anons açıkken programı anons katmanına göre kısan ducking komutu; değilse kapatır.</summary>
    public static string DuckCommand(LanviTec.App.Models.AudioLoudnessSettings s, bool announcerOn) =>
        s.DuckEnabled && announcerOn
            ? $"MIXER 1 DUCK {EngineLayers.Announcer} {Db(Math.Clamp(s.DuckDepthDb, -40, 0))} {Db(Math.Clamp(s.DuckThresholdDb, -80, -10))} 40 {Math.Clamp(s.DuckReleaseMs, 50, 5000).ToString(CultureInfo.InvariantCulture)}"
            : "MIXER 1 DUCK OFF";

    /// <summary>Anons mikrofonunu dshow ses cihazından anons katmanında çalar; kazanç -20..+20 dB.
    /// Geçersiz cihaz adında null.</summary>
    public static string? AnnouncerPlayCommand(string? device, double gainDb)
    {
        // Names with a quote, CR, LF, '#' or backslash, or longer than 200 characters, would break
        // the quoted PLAY URL, so they are refused.
        if (string.IsNullOrWhiteSpace(device) || device.IndexOfAny(['"', '\r', '\n', '#', '\\']) >= 0 || device.Length > 200) return null;
        // Gains within 0.05 dB of zero add no filter; other values are clamped, e.g. 25 →
        // "volume=20.0dB".
        var gain = Math.Abs(gainDb) < 0.05 ? "" : " AF \"volume=" + Db(Math.Clamp(gainDb, -20, 20)) + "dB\"";
        return $"PLAY 1-{EngineLayers.Announcer} \"dshow://audio={device.Trim()}#selvabex?audio_buffer_size=50\"{gain}";
    }

    /// <summary>ffprobe JSON çıktısındaki ses izleri; sıra yalnız ses izleri arasında sayılır.
    /// Bozuk JSON'da boş liste.</summary>
    public static List<AudioStreamInfo> ParseFfprobeStreams(string? json)
    {
        static string Al(JsonElement e, string ad) =>
            e.TryGetProperty(ad, out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "";

        var list = new List<AudioStreamInfo>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("streams", out var streams)) return list;
            var order = 0;
            foreach (var s in streams.EnumerateArray())
            {
                // Streams with no codec_type are kept as audio; order only grows for kept streams.
                if (s.TryGetProperty("codec_type", out var type) && type.GetString() != "audio") continue;
                // A missing or non-integer channel count becomes 0.
                var channels = s.TryGetProperty("channels", out var ch) && ch.TryGetInt32(out var n) ? n : 0;
                string language = "", title = "";
                if (s.TryGetProperty("tags", out var tags))
                {
                    language = Al(tags, "language");
                    title = Al(tags, "title");
                }
                list.Add(new AudioStreamInfo(order++, Al(s, "codec_name"), channels, Al(s, "channel_layout"), language, title));
            }
        }
        catch (JsonException) { }
        return list;
    }

    /// <summary>ffmpeg dshow cihaz listesinden ses cihazlarının adları, tekrarsız.</summary>
    public static List<string> ParseDshowAudioDevices(string? output)
    {
        var list = new List<string>();
        // Matches lines like "Name" (audio) or "Name" (audio, video); the type list is checked for
        // an exact "audio" entry.
        foreach (Match m in Regex.Matches(output ?? "", """\"([^\"]+)\"\s*\(([a-z, ]+)\)"""))
        {
            var name = m.Groups[1].Value;
            if (m.Groups[2].Value.Split(',').Any(x => x.Trim() == "audio") && !list.Contains(name)) list.Add(name);
        }
        return list;
    }

    /// <summary>Seçenekler: boş = "aynen göster"; kanallar çifter çifter + tek tek (mono).</summary>
    public static List<(string Value, string Label)> MapChoices(int channels)
    {
        var list = new List<(string, string)> { ("", "Varsayılan (kaynak olduğu gibi)") };
        var n = Math.Clamp(channels, 0, MaxSourceChannels);
        // Pairs need both channels: with 5 channels you get 1:2 and 3:4, then mono 1:1 … 5:5.
        for (var c = 1; c + 1 <= n; c += 2)
            list.Add(($"{c}:{c + 1}", $"Kanal {c}-{c + 1} → sol / sağ"));
        for (var c = 1; c <= n; c++)
            list.Add(($"{c}:{c}", $"Kanal {c} → iki yana (mono)"));
        return list;
    }
}
