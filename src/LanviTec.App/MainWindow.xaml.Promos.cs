/*
 * Builds the broadcast promo overlay and adds sources to the playout playlist. For promos, it
 * picks a title and group label for an upcoming item, rounds its start time, and derives a hashed
 * key from type, identity and minute. The promo is rendered either as a self-contained animated
 * HTML page or through a JSON-driven template sent to the graphics engine. A background timer,
 * guarded by the captured generation value, stops the template early enough for its out animation,
 * then tears down the overlay. The playlist handlers insert new media, DeckLink or NDI items after
 * the selected row, then recalculate, refresh the grid and save the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LanviTec.App.Core.Engine;
using Dapper;
using LanviTec.App.Models;
using LanviTec.App.Helpers;
using LanviTec.App.Views.Common;

namespace LanviTec.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns a complete HTML document whose CSS animations run for the promo duration. All text
    /// and URI arguments are HTML-encoded first, because they are interpolated straight into markup
    /// and attribute values.
    /// </summary>
    private string BuildDefaultPromoHtml(
    string label,
    string groupTitle,
    string title,
    string timeText,
    string cacheVideoUri,
    double promoDurationSeconds,
    string fontUri)
    {
        fontUri = HtmlEncode(fontUri);
        label = HtmlEncode(label);
        groupTitle = HtmlEncode(groupTitle);
        title = HtmlEncode(title);
        timeText = HtmlEncode(timeText);
        cacheVideoUri = HtmlEncode(cacheVideoUri);

        // A zero or negative duration falls back to 8 seconds, so the CSS animation always gets a
        // positive length.
        double totalSeconds = promoDurationSeconds;
        if (totalSeconds <= 0)
            totalSeconds = 8;

        // The invariant culture keeps the decimal point a dot whatever the OS locale, as CSS
        // requires; "0.###" keeps up to three decimals, so 12.5 gives "12.5s", 7 gives "7s" and
        // 3.14159 gives "3.142s".
        string durationCss = totalSeconds.ToString("0.###", CultureInfo.InvariantCulture) + "s";

        // The $$ raw literal makes {{name}} the interpolation marker, so the single braces of the
        // CSS rules stay literal. innerAnimate uses --promo-duration, so with 8 s the panel slides
        // in over the first 3% (0.24 s) and starts sliding out at 95% (7.6 s). The inner text and
        // video blocks each fade or slide in after a fixed 0.7 s delay, whatever the duration.
        return $$"""
<!DOCTYPE html>
<html>
<head>
<meta charset="utf-8">
<style>

@font-face {
    font-family: 'MontserratExtraBold';
    src: url('{{fontUri}}') format('opentype');
    font-weight: 800;
    font-style: normal;
}
html, body  {
    width: 100%;
    height: 100%;
    background: transparent;
}
*{    
    margin: 0;
    padding: 0;
    box-sizing: border-box;
    font-family: 'MontserratExtraBold', Arial, Helvetica, sans-serif;
}
:root {
    --promo-duration:{{durationCss}};
}

img {
    position: absolute;
    top: 0;
    left: 0;
    /* z-index: 30; */
}


video {
    width: 100%;
    aspect-ratio: 16 / 9;
    object-fit: cover;
}
.alan {
    width: 275px;
    height: 393px;
    position: absolute;
    left: 75px;
    top: 272px;
    display: flex;
    align-items: center;
    justify-content: center;
    overflow: visible;
    visibility: visible;
}

.inner {
    position: relative;
    width: 100%;
    height: auto;
    min-height: 100%;
    animation: innerAnimate var(--promo-duration) ease-in-out forwards;
}
.glassAlan {
    width: 100%;
    height: 100%;
    position: absolute;
    left: 0;
    top: 0;
    bottom: 0;
    right: 0;
    z-index: 0;
    box-shadow: 0 0 16px #efe5cc, 0 0 10px #000000;
    border-radius: 15px;
}

.glass {
    background: linear-gradient(297deg, rgba(255, 255, 255, 0) 50%, rgba(255, 255, 256, 0) 50%, rgb(255 255 255 / 14%) 50%), linear-gradient(160deg, rgb(255 255 255 / 14%) 0%, rgb(135 135 135 / 69%) 45%, rgb(0 0 0 / 33%) 100%);
    border-radius: 16px;
    border: 4px solid rgb(227 220 205 / 29%);
    border-top-color: rgb(255 255 255 / 50%);
    border-left-color: rgb(255 255 255 / 50%);
    border-right-color: rgb(79 79 79 / 50%);
    border-bottom-color: rgb(79 79 79 / 50%);
    width: 100%;
    height: 100%;
    position: relative;
    overflow: hidden;
    box-shadow: 0 4px 30px rgba(0, 0, 0, 0.1);
}
/* Üst highlight çizgisi */
.glass::before {
    content: "";
    position: absolute;
    top: 0; left: 10px; right: 10px;
    height: 1px;
    background: linear-gradient(90deg, transparent, rgba(255,255,255,0.95), transparent);
}

/* Sol köşe parlaklığı */
.glass::after {
    content: "";
    position: absolute;
    top: -40px; left: -30px;
    width: 120px; height: 120px;
    background: radial-gradient(ellipse, rgba(255,255,255,0.12) 0%, transparent 70%);
    border-radius: 50%;
}

.durum {
    font-size: 37px;
    z-index: 1;
    position: relative;
    font-weight: 700;
    text-align: center;
    padding-top: 6px;
    color: #e8b844;
    width: 100%;
    text-shadow: 0px 1px 3px #000000a6;
    overflow: hidden;
}
.durum span {
    display: block;
    position: relative;
    opacity:0;
    animation: durumAnimate .5s ease-in-out .7s both;
}

.videoAlani {
    margin: 15px;
    aspect-ratio: 16/9;
    z-index: 1;
    border-radius: 7px;
    border: 2px solid #ffffff5e;
    overflow: hidden;
    background: transparent;
    box-shadow: 0 10px 28px rgba(0,0,0,0.55);
    position: relative;
    opacity:0;
    animation: videoAlaniAnimate .5s ease-in-out .7s both;
}

.videoAdi {
    font-size: 30px;
    z-index: 1;
    font-weight: 700;
    text-align: center;
    color: #ffffff;
    line-height: 1.1;
    text-shadow: 1px 1px 4px #000000ad;
    width: 400px;
    padding: 0 15px;
    position: relative;
    display: table-cell;
    opacity:0;
    animation: videoAdiAnimate 1s ease-in-out .7s both;
}

.bolum {
    font-size: 30px;
    z-index: 1;
    position: relative;
    font-weight: 700;
    text-align: center;
    padding: 5px 15px 0 15px;
    color: #8b1313;
    width: 100%;
    text-shadow: 1px 1px 5px #ffffff85;
    overflow: hidden;
}
.bolum span {
    opacity:0;
    display: block;
    position: relative;
    animation: bolumAnimate .5s ease-in-out .7s both;
}

.saat {
    font-size: 74px;
    z-index: 1;
    position: relative;
    font-weight: 700;
    text-align: center;
    margin-top: 5px;
    width: 100%;
    overflow: hidden;    
}
.saat span {
    top: -2px;
    opacity: 0;
    display: block;
    position: relative;
    animation: saatAnimate .5s ease-in-out .7s both;
    background-image: linear-gradient(to bottom, rgb(255 255 255), rgb(218 218 218));
    -webkit-background-clip: text;
    -webkit-text-fill-color: transparent;
    filter: drop-shadow(1px 2px 3px rgba(0, 0, 0, 0.5));
}
/* ALTIN GEOMETRİK ÇİZGİLER */
.geo {
    position: absolute;
    z-index: 1;
    pointer-events: none;
    height: 100%;
    width: 100%;
    top: 0;
    left: 0;
}
.geo span {
    position: absolute;
    display: block;
    height: 2px;
    background: linear-gradient(90deg, transparent, #d9be73, transparent);
    transform-origin: left center;
    box-shadow: 0 0 0px rgba(230, 190, 100, .55);
}
.g6 {
    width: 277px;
    left: 0;
    top: 51px;
    transform: rotate(0deg);
}
.g6-2 {
    width: 277px;
    left: 0;
    bottom: 90px;
    transform: rotate(0deg);
}
/* YUMUŞAK ALT IŞIK */
.bottom-glow {
    position: absolute;
    left: 70px;
    right: 70px;
    bottom: 0;
    height: 4px;
    background: linear-gradient(90deg, transparent, rgba(255,255,255,.85), transparent);
    filter: blur(2px);
    opacity: .6;
    z-index: 6;
}
.led {
    width: 100%;
    height: 100%;
    position: absolute;
    top: 0;
    left: 0;
    border-radius: 16px;
    overflow: hidden;
    filter: drop-shadow(-1px 5px 6px rgb(0 0 0 / 57%))
            drop-shadow(0 0 15px rgba(239, 209, 63, 0.9))
            drop-shadow(0 0 35px rgba(239, 209, 63, 0.5));
    -webkit-mask: linear-gradient(to right, white, white) no-repeat,
      linear-gradient(to right, white, white) no-repeat,
      linear-gradient(to bottom, white, white) no-repeat,
      linear-gradient(to bottom, white, white) no-repeat;
    -webkit-mask-size: 100% calc(0% + 4px),      100% calc(0% + 4px),      calc(0% + 4px) 100%,      calc(0% + 4px) 100%;
    -webkit-mask-position: top, bottom, left, right;
}
.led:before {
    content: "";
    height: 1080px;
    width: 1080px;
    position: absolute;
    left: -372px;
    top: -220px;
    animation: ledAnimate 30s infinite linear;
    background-image: repeating-conic-gradient(#f5c676 0deg 10deg, #fecd88 10deg 20deg, #f2b57e 20deg 30deg, transparent 30deg 90deg);
}
@keyframes ledAnimate {
  100% { transform: rotate(-360deg); }
}
@keyframes innerAnimate {
    0% {
        opacity:0;
        transform:translateX(-333px);
    }

    3% {
        opacity:1;
        transform:translateX(0);
    }

    95% {
        opacity:1;
        transform:translateX(0);
    }

    100% {
        opacity:0;
        transform:translateX(-333px);
    }
}
@keyframes videoAlaniAnimate {
  from {    
        opacity:0;
        transform: scale(0);
      }
  to {
        opacity:1;
        transform: scale(1);
      }
}
@keyframes durumAnimate {
  from {    
        opacity:0;
        transform: translateY(45px); 
      }
  to {
        opacity:1;
        transform: translateY(0px); 
      }
}
@keyframes videoAdiAnimate {
  from {    
        opacity:0;
      }
  to {
        opacity:1;
      }
}
@keyframes bolumAnimate {
  from {    
        opacity:0;
        transform: translateY(40px); 
      }
  to {
        opacity:1;
        transform: translateY(0px); 
      }
}
@keyframes saatAnimate {
  from {    
        opacity:0;
        transform: translateY(-78px); 
      }
  to {
        opacity:1;
        transform: translateY(0px); 
      }
}
</style>
</head>
<body>    
    <div class="alan">
        <div class="inner">
          <div class="geo">
              <span class="g6"></span>
              <span class="g6-2"></span>
          </div>
          <div class="glassAlan">
             <div class="glass"></div>
             <div class="led"></div>
          </div>
        
          <div class="durum"><span>{{label}}</span></div>
          <div class="videoAlani">
            <video
                src="{{cacheVideoUri}}"
                autoplay
                muted
                playsinline>
            </video>
          </div>
          <div class="videoAdi">{{groupTitle}}</div>
          <div class="bolum"><span>{{title}}</span></div>
          <div class="saat"><span>{{timeText}}</span></div>
        </div>
    </div>

</body>
</html>
""";
    }

    /// <summary>
    /// Null, empty or whitespace-only input all become an empty string, so blank labels render as
    /// nothing.
    /// </summary>
    private string HtmlEncode(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        // The ampersand is replaced first; otherwise the "&" in entities produced by the later
        // replacements would be escaped again. Example: A&B <x> becomes A&amp;B &lt;x&gt;.
        return value
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&#39;");
    }

    /// <summary>
    /// Produces a short hash identifying one promo of one item at one start minute. A null item
    /// yields an empty key.
    /// </summary>
    private string BuildPromoKey(
string promoType,
PlaylistItem item,
DateTime targetStartTime)
    {
        if (item == null)
            return "";

        // The key from GetPlaylistDuplicateKey is preferred. Only when it is blank does the chain
        // below fall back to file path, engine name, title, then file name.
        string idOrPath = GetPlaylistDuplicateKey(item);

        if (string.IsNullOrWhiteSpace(idOrPath))
        {
            if (!string.IsNullOrWhiteSpace(item.FilePath))
                idOrPath = item.FilePath;
            else if (!string.IsNullOrWhiteSpace(item.EngineName))
                idOrPath = item.EngineName;
            else if (!string.IsNullOrWhiteSpace(item.Title))
                idOrPath = item.Title;
            else if (!string.IsNullOrWhiteSpace(item.FileName))
                idOrPath = item.FileName;
            else
                idOrPath = Guid.NewGuid().ToString();
        }

        // Only minute precision is kept, so two start times within the same minute give the same
        // key.
        string start = targetStartTime.ToString(
            "yyyyMMddHHmm",
            CultureInfo.InvariantCulture);

        // Type and identity are trimmed and lower-cased, so differences in case or surrounding
        // spaces do not produce different keys. A null promo type counts as empty.
        string raw = (promoType ?? "").Trim().ToLowerInvariant()
                   + "|" + idOrPath.Trim().ToLowerInvariant()
                   + "|" + start;

        return CreateShortHash(raw);
    }

    /// <summary>
    /// Chooses the group line of the promo in priority order: display group title, parent folder
    /// name, the folder taken from the file path, then category name.
    /// </summary>
    private string GetPromoGroupTitle(PlaylistItem item)
    {
        if (item == null)
            return "";

        if (!string.IsNullOrWhiteSpace(item.DisplayGroupTitle))
            return item.DisplayGroupTitle.Trim();

        if (!string.IsNullOrWhiteSpace(item.ParentFolderName))
            return item.ParentFolderName.Trim();

        // For a path like D:\Shows\Drama\ep1.mp4, GetDirectoryName gives D:\Shows\Drama and
        // GetFileName of that gives Drama.
        if (!string.IsNullOrWhiteSpace(item.FilePath))
        {
            try
            {
                string folder = Path.GetDirectoryName(item.FilePath);
                if (!string.IsNullOrWhiteSpace(folder))
                    return Path.GetFileName(folder);
            }
            catch
            {
            }
        }

        // Unlike the branches above, the category name is returned untrimmed, and null becomes
        // empty.
        return item.CategoryName ?? "";
    }

    /// <summary>
    /// Chooses the episode line: display title, then title, then file name without extension
    /// (ep01.mp4 gives ep01), else empty.
    /// </summary>
    private string GetPromoTitle(PlaylistItem item)
    {
        if (item == null)
            return "";

        if (!string.IsNullOrWhiteSpace(item.DisplayTitle))
            return item.DisplayTitle.Trim();

        if (!string.IsNullOrWhiteSpace(item.Title))
            return item.Title.Trim();

        if (!string.IsNullOrWhiteSpace(item.FileName))
            return Path.GetFileNameWithoutExtension(item.FileName);

        return "";
    }

    /// <summary>
    /// Rounds the minute down to a multiple of ten, except that minutes ending in 8 or 9 round up.
    /// So 14:47 shows 14:40 and 14:58 shows 15:00.
    /// </summary>
    private string FormatPromoRoundedTime(DateTime time)
    {
        int minute = time.Minute;
        int rounded = (minute / 10) * 10;

        if (minute % 10 >= 8)
        {
            rounded += 10;
        }

        // Building from the hour and then adding minutes lets a round-up to 60 roll into the next
        // hour, and past midnight into the next day. So 23:59 shows 00:00.
        DateTime roundedTime = new DateTime(
            time.Year,
            time.Month,
            time.Day,
            time.Hour,
            0,
            0).AddMinutes(rounded);

        return roundedTime.ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the template id to use, or null when the built-in HTML promo should be used. Null
    /// results: the setting is "html", or neither the configured template file nor the ikrapromo
    /// file exists.
    /// </summary>
    private string? ResolvePromoTemplateId()
    {
        string id = (_promoOverlaySettings.KjTemplateId ?? "").Trim();
        if (string.Equals(id, "html", StringComparison.OrdinalIgnoreCase))
            return null; // Kullanıcı dağıtılan varsayılan HTML promosunu istedi.
        // Any id that fails TemplateIdPattern is replaced by ikrapromo before it is used to build
        // a file path.
        if (!TemplateIdPattern.IsMatch(id))
            id = "ikrapromo";

        if (File.Exists(TemplateFilePath(id)))
            return id;
        // A valid but missing template falls back to ikrapromo when that file exists.
        if (id != "ikrapromo" && File.Exists(TemplateFilePath("ikrapromo")))
            return "ikrapromo";
        return null;
    }

    private static string PromoTemplateJsonPath(string templateId) =>
        Path.Combine(AppPaths.DataRoot, "kj-studio", "sablonlar", $"{templateId}.json");

    /// <summary>
    /// Scans the object's properties in order and returns the first whose name matches regardless
    /// of case. Non-object nodes and absent names yield null.
    /// </summary>
    private static JsonNode? GetIgnoreCase(JsonNode? node, string name)
    {
        if (node is not JsonObject obj)
            return null;
        foreach (var pair in obj)
        {
            if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                return pair.Value;
        }
        return null;
    }

    /// <summary>
    /// Returns the fallback when the property is missing. It also returns the fallback when
    /// GetValue&lt;double&gt; throws, for example for a string or boolean.
    /// </summary>
    private static double GetDouble(JsonNode? node, string name, double fallback)
    {
        try
        {
            var value = GetIgnoreCase(node, name);
            return value == null ? fallback : value.GetValue<double>();
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// A missing property, a JSON null or a non-string value all give an empty string.
    /// </summary>
    private static string GetString(JsonNode? node, string name)
    {
        try { return GetIgnoreCase(node, name)?.GetValue<string>() ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Estimates how long the template's out phase lasts, in milliseconds, from its JSON. Only
    /// visible layers count (a missing "gorunur" counts as visible). The result is the larger of
    /// the latest "cikis" value and the time animation keyframes run past the rest point. Example:
    /// rest 3, last keyframe at 4.2, latest "cikis" 0.8 gives about 1200 (1.2 s). Any read or
    /// parse error returns the fallback.
    /// </summary>
    private static int GetTemplateOutMs(string templateId, int fallback = 1500)
    {
        try
        {
            string path = PromoTemplateJsonPath(templateId);
            if (!File.Exists(path)) return fallback;
            var root = JsonNode.Parse(File.ReadAllText(path));
            if (GetIgnoreCase(root, "katmanlar") is not JsonArray layers) return fallback;
            double latestIn = 0, latestOut = 0, latestAnim = 0;
            foreach (var layer in layers)
            {
                var visible = GetIgnoreCase(layer, "gorunur");
                // A gorunur value that is not a boolean throws here. The outer catch then returns
                // the fallback for the whole template.
                if (visible != null && !visible.GetValue<bool>()) continue;
                latestIn = Math.Max(latestIn, GetTransitionTotalSeconds(GetIgnoreCase(layer, "giris")));
                latestOut = Math.Max(latestOut, GetTransitionTotalSeconds(GetIgnoreCase(layer, "cikis")));
                if (GetIgnoreCase(layer, "animasyon") is JsonObject anim)
                    foreach (var track in anim)
                        if (track.Value is JsonArray keys && keys.Count > 0)
                            latestAnim = Math.Max(latestAnim, GetDouble(keys[^1], "t", 0));
            }
            // -1 marks a missing "durus". The rest point then defaults to the later of the in
            // transitions and the animation end, in which case the result reduces to the longest
            // out transition.
            double rest = GetDouble(GetIgnoreCase(root, "zaman"), "durus", -1);
            if (rest < 0) rest = Math.Max(latestIn, latestAnim);
            // The outer Max with 0 keeps the result from going negative when keyframes end before
            // the rest point.
            return (int)Math.Ceiling(Math.Max(0, Math.Max(latestOut, latestAnim - rest)) * 1000.0);
        }
        catch { return fallback; }
    }

    private string BuildPromoTemplateJson(PromoCandidate candidate, string cacheVideoPath)
    {
        var (label, program, episode, time) = GetPromoDisplayTexts(candidate);

        var root = new JsonObject
        {
            ["durum"] = label,
            ["program"] = program,
            ["bolum"] = episode,
            ["saat"] = time,
            ["video"] = new Uri(cacheVideoPath).AbsoluteUri
        };

        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }

    private async Task<bool> PlayPromoTemplateAsync(
        string templateId,
        PromoCandidate candidate,
        string cacheVideoPath,
        double promoDurationSeconds,
        int htmlLayer,
        int glassKeyLayer,
        int generation)
    {
        string json = BuildPromoTemplateJson(candidate, cacheVideoPath);

        // JSON, Base64 ile kaçırılmış özel bir alan içinde gönderilir;
        // şablon selvabex64 alanı varsa JSON'u buradan okur.
        string promoPayload = "{\"selvabex64\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)) + "\"}";
        // Tries the frosted-glass path first with the raw JSON. The Base64-wrapped payload is used
        // only in the fallback CG ADD command sent on the layer given by htmlLayer.
        bool success = await PlayTemplateWithFrostedGlassAsync(1, htmlLayer, glassKeyLayer, templateId, json);
        if (!success)
        {
            string response = await _engine.SendAsync($"CG 1-{htmlLayer} ADD 1 {Amcp.Quote(TemplateEngineName(templateId))} 1 {Amcp.Quote(promoPayload)}");
            // If the fallback command also fails, the method returns false and no stop timer is
            // scheduled.
            if (!IsEngineSuccess(response)) return false;
        }

        // The out time is clamped to 0–10 s, so a malformed template cannot delay the stop
        // indefinitely.
        int outMs = Math.Clamp(GetTemplateOutMs(templateId), 0, 10000);
        int displayMs = (int)Math.Ceiling(promoDurationSeconds * 1000.0);
        // STOP is sent early enough for the out animation to finish at the end of the display
        // time, but never sooner than 1 s. Example: 8 s display and 1200 ms out gives 6800. A 1 s
        // promo with a 1500 ms out gives 1000.
        int stopAtMs = Math.Max(1000, displayMs - outMs);

        // Runs as a detached task so the caller returns as soon as the template starts. Every
        // exception inside is swallowed.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(stopAtMs);
                // The captured generation is compared again after each delay and inside each
                // dispatcher call. Once _promoOverlayGeneration differs from it, this timer issues
                // no further commands.
                if (generation != _promoOverlayGeneration)
                    return;

                // The engine and the frosted-glass state are touched on the UI thread. Task.Unwrap
                // waits for the async lambda itself to finish, not just for it to be queued.
                await Dispatcher.InvokeAsync(async () =>
                {
                    if (generation != _promoOverlayGeneration || !_engine.IsConnected)
                        return;

                    // A failed STOP is ignored, so the frosted glass is still stopped with the
                    // same out duration.
                    try
                    {
                        await _engine.SendAsync($"CG 1-{htmlLayer} STOP 1");
                    }
                    catch
                    {
                    }

                    await StopFrostedGlassAsync(htmlLayer, true, outMs);
                }).Task.Unwrap();

                // The extra 300 ms lets the out animation finish before StopPromoOverlayAsync
                // clears the overlay.
                await Task.Delay(outMs + 300);
                if (generation != _promoOverlayGeneration)
                    return;

                await Dispatcher.InvokeAsync(async () =>
                {
                    if (generation != _promoOverlayGeneration)
                        return;

                    await StopPromoOverlayAsync();
                }).Task.Unwrap();
            }
            catch
            {
            }
        });

        return true;
    }

    /// <summary>
    /// Dispatches the Add button by the left panel's current mode. Any mode not listed does
    /// nothing.
    /// </summary>
    private void AddSelectedMediaToPlaylistButton_Click(object sender, RoutedEventArgs e)
    {
        if (_leftPanelMode == LeftPanelMode.Media)
        {
            AddSelectedMediaFilesToPlaylist();
            return;
        }

        if (_leftPanelMode == LeftPanelMode.Camera)
        {
            AddSelectedDecklinkToPlaylist();
            return;
        }

        if (_leftPanelMode == LeftPanelMode.Ndi)
        {
            AddSelectedNdiToPlaylist();
            return;
        }

        if (_leftPanelMode == LeftPanelMode.Web)
        {
            AddWebToPlaylist();
            return;
        }

        if (_leftPanelMode == LeftPanelMode.Playlist)
        {
            ImportSelectedSavedPlaylist();
            return;
        }
    }

    /// <summary>
    /// Async void because it runs as a UI handler. Folders and entries without media are skipped.
    /// </summary>
    private async void AddSelectedMediaFilesToPlaylist()
    {
        List<MediaBrowserItem> selectedItems = MediaListBox.SelectedItems
            .OfType<MediaBrowserItem>()
            .Where(x => !x.IsFolder && x.Media != null)
            .ToList();

        if (selectedItems.Count == 0)
            return;

        int insertIndex = GetPlaylistInsertIndex();
        List<PlaylistItem> addedItems = new();

        foreach (MediaBrowserItem selected in selectedItems)
        {
            if (selected.Media is null)
                continue;

            // Items are inserted one after another after the selected row, keeping their selection
            // order.
            PlaylistItem item = await CreatePlaylistItemFromMediaAsync(selected.Media);

            // The index is re-clamped on each pass because the playlist can change while
            // CreatePlaylistItemFromMediaAsync is being awaited.
            if (insertIndex > _playlistItems.Count)
                insertIndex = _playlistItems.Count;

            _playlistItems.Insert(insertIndex, item);
            addedItems.Add(item);
            insertIndex++;
        }

        RecalculatePlaylist();
        ClearSelectionsAfterAdd();

        // Scrolls to the first added item only when at least one was created.
        if (addedItems.Count > 0)
            PlaylistDataGrid.ScrollIntoView(addedItems[0]);

        PlaylistDataGrid.Items.Refresh();
        SavePlayoutSessionState();

        // Checks run only after the playlist has been recalculated, refreshed and saved.
        await CheckAddedItemsAsync(addedItems);
    }

    /// <summary>
    /// Returns the position just after the selected playlist row. With no selection, or a selection
    /// not found in the list, it returns the end of the list.
    /// </summary>
    private int GetPlaylistInsertIndex()
    {
        int insertIndex = _playlistItems.Count;

        if (PlaylistDataGrid.SelectedItem is PlaylistItem selectedPlaylistItem)
        {
            int selectedIndex = _playlistItems.IndexOf(selectedPlaylistItem);

            if (selectedIndex >= 0)
                insertIndex = selectedIndex + 1;
        }

        return insertIndex;
    }

    private void AddSelectedDecklinkToPlaylist()
    {
        PlaylistItem? item = CreateDecklinkPlaylistItem();

        if (item == null)
            return;

        int insertIndex = GetPlaylistInsertIndex();

        if (insertIndex > _playlistItems.Count)
            insertIndex = _playlistItems.Count;

        // Works like the media path, for the single DeckLink item.
        _playlistItems.Insert(insertIndex, item);

        RecalculatePlaylist();
        ClearSelectionsAfterAdd();

        PlaylistDataGrid.ScrollIntoView(item);
        PlaylistDataGrid.Items.Refresh();

        // The checkboxes and custom name are reset only after the item has copied them, so the
        // next source starts from defaults.
        DecklinkLiveLogoCheckBox.IsChecked = false;
        DecklinkNewsTickerCheckBox.IsChecked = false;
        CameraCustomNameTextBox.Clear();
        SavePlayoutSessionState();
    }

    /// <summary>
    /// Returns null after warning the user when no valid device number (greater than zero) is
    /// selected.
    /// </summary>
    private PlaylistItem? CreateDecklinkPlaylistItem()
    {
        int deviceNumber = GetSelectedDecklinkDeviceNumber();

        if (deviceNumber <= 0)
        {
            AppMessageBox.Show(
                "Geçerli bir DeckLink kaynağı seçilmedi.",
                "Uyarı"
            );

            return null;
        }

        string format = NormalizeDecklinkFormat(GetSelectedDecklinkFormat());
        // 3600 is passed to ParseDurationToSeconds as its second argument.
        int durationSeconds = ParseDurationToSeconds(DecklinkDurationTextBox.Text, 3600);

        string title = $"DECKLINK {deviceNumber}";
        string thumb = System.IO.Path.Combine(
            AppContext.BaseDirectory,
            "assets",
            "thumbnails",
            "kamera.jpg"
        );

        PlaylistItem item = new()
        {
            Id = GetNextVirtualSourceId(),

            SourceType = "decklink",
            SourceName = deviceNumber.ToString(),
            SourceFormat = format,
            ManualDurationSeconds = durationSeconds,

            FilePath = "",
            FileName = title,
            EngineName = $"DECKLINK DEVICE {deviceNumber} FORMAT {format}",
            Title = title,

            MediaType = "decklink",
            DurationSeconds = durationSeconds,
            TrimStartSeconds = 0,
            TrimEndSeconds = durationSeconds
        };

        // The thumbnail is set only when the bundled image file exists; otherwise it stays null.
        item.ThumbnailPath = System.IO.File.Exists(thumb) ? thumb : null;
        item.CategoryName = "KAMERA";
        item.CategoryColor = DecklinkCategoryColor;
        item.VideoLiveLogoEnabled = DecklinkLiveLogoCheckBox.IsChecked == true;
        item.VideoNewsTickerEnabled = DecklinkNewsTickerCheckBox.IsChecked == true;
        item.VideoLogoMode = "normal";
        item.VideoKjNote = "";
        item.VideoVolume = 1.0;
        item.Note = "";
        item.KjText = "▭";
        // Applied last, so a custom name replaces Title and FileName while EngineName keeps the
        // device address.
        ApplyCustomSourceName(item, CameraCustomNameTextBox);

        return item;
    }

    /// <summary>
    /// A null box or a blank name leaves the item unchanged. Names longer than 80 characters are
    /// cut to 80.
    /// </summary>
    private static void ApplyCustomSourceName(PlaylistItem item, TextBox? box)
    {
        string custom = (box?.Text ?? "").Trim();
        if (custom.Length == 0) return;
        if (custom.Length > 80) custom = custom.Substring(0, 80);
        item.Title = custom;
        item.FileName = custom;
    }

    /// <summary>
    /// Mirrors the DeckLink handler, but resets the NDI input controls afterwards.
    /// </summary>
    private void AddSelectedNdiToPlaylist()
    {
        PlaylistItem? item = CreateNdiPlaylistItem();

        if (item == null)
            return;

        int insertIndex = GetPlaylistInsertIndex();

        if (insertIndex > _playlistItems.Count)
            insertIndex = _playlistItems.Count;

        _playlistItems.Insert(insertIndex, item);

        RecalculatePlaylist();
        ClearSelectionsAfterAdd();

        PlaylistDataGrid.ScrollIntoView(item);
        PlaylistDataGrid.Items.Refresh();

        InputsLiveLogoCheckBox.IsChecked = false;
        InputsNewsTickerCheckBox.IsChecked = false;
        InputsCustomNameTextBox.Clear();
        SavePlayoutSessionState();
    }
}
