/*
 * Drives the on-air logo layer and the timed promo checks for the main window. Auto logo selection
 * reads a playlist item's category, picks a normal or ad logo path from settings, and fades it in
 * on the logo layer through engine commands. A background task may then swap the live logo for a
 * clipped copy via a temporary layer just below it. The fields _logoOnAirSource and
 * _logoOnAirOptimized are shared between the fade path and the swap path, so a late swap can see
 * that the logo has moved on. A timer tick gates promo checks on engine and playback state, picks
 * one candidate by fixed priority and uses per-item and per-day key sets to block repeats, while
 * two writers append one tab-separated row per banner or promo play to daily files.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Dapper;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Media;
using LanviTec.App.Core.Playout;
using LanviTec.App.Helpers;
using LanviTec.App.Models;

namespace LanviTec.App;

public partial class MainWindow
{
    /// <summary>
    /// Runs only when auto logo is on. The category list is loaded fresh on each call and matched
    /// by name ignoring case. A database error or an unknown category leaves the logo as it is.
    /// </summary>
    private async Task UpdateAutoLogoForPlaylistItemAsync(PlaylistItem item)
    {
        if (!_autoLogoEnabled)
            return;

        string categoryName = item.SafeCategoryName;
        MediaCategory? category = null;

        try
        {
            var categories = await _database.GetCategoriesAsync();
            category = categories.FirstOrDefault(c =>
                string.Equals(c.Name, categoryName, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return;
        }

        if (category == null)
            return;

        // An empty LogoType counts as "normal". The value is lowercased so that differently cased
        // names pick the same path.
        string logoType = string.IsNullOrWhiteSpace(category.LogoType)
            ? "normal"
            : category.LogoType.ToLowerInvariant();

        // "none" fades the logo out, and FadeOutAndStopLogoAsync also resets the tracked auto logo
        // state.
        if (logoType == "none")
        {
            await FadeOutAndStopLogoAsync();
            return;
        }

        // Only "reklam" selects the ad logo. Any other type, including unknown ones, falls back to
        // the normal logo path.
        string logoPath = logoType switch
        {
            "reklam" => _appSettings.Logos.ReklamLogoPath,
            _ => _appSettings.Logos.NormalLogoPath
        };

        // An unset or missing file keeps whatever logo is on air rather than clearing it.
        if (string.IsNullOrWhiteSpace(logoPath) || !File.Exists(logoPath))
            return;

        // Skips the fade when the same type and path are already on air, so consecutive items of
        // one category do not re-fade the logo.
        if (_currentAutoLogoType == logoType &&
            string.Equals(_currentAutoLogoPath, logoPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        await ChangeLogoWithFadeAsync(logoPath);

        // The tracked type and path are written after the change, so the duplicate check above
        // compares against what was last sent.
        _currentAutoLogoType = logoType;
        _currentAutoLogoPath = logoPath;
        SyncAutoLogoKjState(logoType);
    }

    /// <summary>
    /// The configured layer is honoured only when it equals EngineLayers.Logo; any other value is
    /// replaced by it. A positive mismatch logs a warning once, through _logoLayerWarningLogged.
    /// Zero or negative values, including a missing setting, switch over silently.
    /// </summary>
    private int GetLogoLayer()
    {
        var layer = _appSettings?.Logos?.Layer ?? 0;
        if (layer != EngineLayers.Logo)
        {
            if (layer > 0 && !_logoLayerWarningLogged)
            {
                _logoLayerWarningLogged = true;
                AppLog.Warn($"Logo katmanı ayarı {layer}; KJ logo kartlarıyla çift logo olmaması için {EngineLayers.Logo} kullanılıyor.");
            }
            layer = EngineLayers.Logo;
        }
        return layer;
    }

    /// <summary>
    /// Verilen katmandaki oynatıcının şu anki dosya ve kare konumu.
    /// </summary>
    private async Task<(double Time, double Duration, string File)?> GetLayerFileStateAsync(int channel, int layer)
    {
        try
        {
            // Asks the engine for this layer's INFO with a two-second timeout. Any exception,
            // including a timeout or a number that fails to parse, makes the whole method return
            // null.
            string info = await _engine.SendAsync(
                $"INFO {channel}-{layer}", TimeSpan.FromSeconds(2));

            // The reply is cut down to the text between this layer's opening and closing tags;
            // without a closing tag, the rest of the reply is used. A reply without the opening
            // tag yields null.
            int idx = info.IndexOf($"<layer_{layer}>", StringComparison.Ordinal);
            if (idx < 0) return null;
            int end = info.IndexOf($"</layer_{layer}>", idx, StringComparison.Ordinal);
            string layerXml = end > idx ? info.Substring(idx, end - idx) : info.Substring(idx);

            var time = LayerTimeRegex.Match(layerXml);
            // The lazy match takes the first name element after the foreground tag, so the
            // reported file is the one currently showing.
            var file = Regex.Match(layerXml, "<foreground>.*?<name>([^<]*)</name>", RegexOptions.Singleline);

            // When the time pattern is absent, the file is still reported with zero time and
            // duration. The swap code treats a zero duration as unusable.
            if (!time.Success)
                return (0, 0, file.Success ? file.Groups[1].Value : "");

            // Group 1 is read as the current time and group 2 as the duration. Both are parsed
            // with invariant culture, independent of the machine's locale.
            return (
                double.Parse(time.Groups[1].Value, CultureInfo.InvariantCulture),
                double.Parse(time.Groups[2].Value, CultureInfo.InvariantCulture),
                file.Success ? file.Groups[1].Value : "");
        }
        catch { return null; }
    }

    /// <summary>
    /// Arka planda (varsa) kırpılmış logo kopyası üretip yayındaki logoyu
    /// kopyaya kesintisiz geçirir. Geçiş UI iş parçacığında, yalnızca
    /// <see cref="_logoSwapGate"/> boştaysa yapılır.
    /// </summary>
    private async Task SwapLogoToOptimizedWhenReadyAsync(string source)
    {
        AlphaClipOptimizer.Clip? clip;
        try
        {
            // EnsureAsync may have to produce the clipped copy first. A null result means there is
            // no copy to use, and nothing is done.
            clip = await AlphaClipOptimizer.EnsureAsync(source);
            if (clip == null) return;

            // The swap runs on the UI thread. InvokeAsync with an async lambda yields an operation
            // whose result is the inner task, so Unwrap is needed for the outer await to wait for
            // the swap itself and surface its exceptions to the catch below.
            await Dispatcher.InvokeAsync(async () =>
            {
                // A zero timeout makes this a try-acquire: if another swap holds the gate, this
                // attempt is dropped, not queued.
                if (!await _logoSwapGate.WaitAsync(0))
                    return;

                try
                {
                    await SwapLogoCoreAsync(source, clip);
                }
                finally
                {
                    // Released in finally, so a failed swap does not leave the gate held and block
                    // every later swap.
                    _logoSwapGate.Release();
                }
            }).Task.Unwrap();
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Logo kırpılmış kopyaya geçirilemedi.");
        }
    }

    /// <summary>
    /// Logo katmanında canlı renk FILTER kartı (ek veya sınır) varsa kırpılmış kopyaya
    /// geçiş yapılmaz — dosya takası FILTER kartlarını temizler.
    /// </summary>
    private bool LogoLayerHasSpatialEffects()
    {
        // Only the three logo card types on the logo layer count. A card of those types on another
        // layer, or one without spatial color effects, does not block the swap.
        int layer = GetLogoLayer();
        return _kjItems.Any(x => x != null && x.Layer == layer
            && x.Type is "normal_logo" or "ad_logo" or "live_logo"
            && ColorExtras.From(x).HasSpatialEffects);
    }

    private async Task SwapLogoCoreAsync(string source, AlphaClipOptimizer.Clip clip)
    {
        // Bails out if the engine is gone, the logo is already the optimized copy, or a different
        // logo has been put on air since this swap was scheduled.
        if (!_engine.IsConnected || _logoOnAirOptimized
            || !string.Equals(_logoOnAirSource, source, StringComparison.OrdinalIgnoreCase))
            return;                                     // hazırlık gecikmiştir; logo başka durumda

        if (LogoLayerHasSpatialEffects())
            return;                                     // canlı FILTER kartları — dosya takası onları keser

        // The copy is prepared on the layer just below the logo layer and later swapped into
        // place. The engine path uses forward slashes, and fileName is kept to confirm the swap
        // afterwards.
        int layer = GetLogoLayer();
        int temp = layer - 1;
        string path = Amcp.Quote(clip.Path.Replace("\\", "/"));
        string fileName = Path.GetFileName(clip.Path);
        // The program channel fps is preferred; KjVideoPreviewFps is used when it is not known
        // yet.
        double channelFps = _programChannelFps > 0 ? _programChannelFps : KjVideoPreviewFps;

        (double Time, double Duration, string File)? state = await GetLayerFileStateAsync(1, layer);

        // Without a readable duration the seek point can't be computed, so the swap is abandoned.
        if (state == null || state.Value.Duration <= 0)
            return;

        // Ana oynatıcı klip sonuna çok yakınsa başa dönmesi beklenir;
        // sonra yayındaki karenin biraz ilerisine atlanır.
        var wait = Stopwatch.StartNew();
        // Waits while the playhead is within 0.7 seconds of the end, so that the target still
        // lands inside the clip. Example: duration 10.0 and time 9.4 give 9.9 > 9.8, so it waits
        // for the loop to wrap. After three seconds it proceeds anyway.
        while (state.Value.Time + 0.5 > state.Value.Duration - 0.2
               && wait.Elapsed.TotalSeconds < 3)     // 3 sn sonra yine de dener
        {
            await Task.Delay(100);
            state = await GetLayerFileStateAsync(1, layer);
            if (state == null) return;
        }

        // The copy is started half a second ahead of the live frame. Example: time 4.1 at 25 fps
        // gives a target of 4.6 and seekFrame 115.
        double target = state.Value.Time + 0.5;
        int seekFrame = Math.Max(0, (int)Math.Round(target * channelFps));

        // Kopya gizli katmanda şeffaf olarak hazırlanır; hazır olunca katmanlar takas edilir.
        await _engine.SendAsync($"MIXER 1-{temp} OPACITY 0");
        // LOADBG with SEEK queues the copy on the hidden, fully transparent temp layer at the seek
        // frame without playing it. The clip's PlaceArgs are appended as given.
        await _engine.SendAsync(
                $"LOADBG 1-{temp} {path} LOOP IN 0 SEEK {seekFrame} {clip.PlaceArgs}");

        // Polls the live layer until its playhead reaches the target within 15 ms, moves backwards
        // because the clip looped, the query fails, or two seconds pass. The poll interval drops
        // from 40 ms to 4 ms once the playhead is within 0.12 s of the target, so PLAY goes out
        // close to the matching frame.
        var sw = Stopwatch.StartNew();
        double last = state.Value.Time;
        while (sw.Elapsed.TotalSeconds < 2)
        {
            var now = await GetLayerFileStateAsync(1, layer);
            if (now == null || now.Value.Time >= target - 0.015 || now.Value.Time < last)
                break;                                  // hedefe ulaştı ya da ana oynatıcı döndü
            last = now.Value.Time;
            await Task.Delay(now.Value.Time < target - 0.12 ? 40 : 4);
        }

        // The state is checked again after the waits. If another logo was put on air meanwhile, or
        // a copy is already live, the prepared copy is discarded instead of swapped in.
        if (!string.Equals(_logoOnAirSource, source, StringComparison.OrdinalIgnoreCase) || _logoOnAirOptimized)
        {
            await _engine.SendAsync($"CLEAR 1-{temp}");
            return;
        }

        // PLAY starts the copy on the temp layer, then SWAP exchanges the temp and logo layers so
        // the copy becomes the visible logo. The old player ends up on the temp layer and is
        // cleared.
        await _engine.SendAsync($"PLAY 1-{temp}");
        await _engine.SendAsync($"SWAP 1-{temp} 1-{layer}");
        await _engine.SendAsync($"CLEAR 1-{temp}");
        // Takas sonrası geçici katmanın mixer ayarları da temizlenir.
        await _engine.SendAsync($"MIXER 1-{temp} CLEAR");
        // After the mixer clear, the cached color command state for the temp layer no longer
        // matches the engine, so it is invalidated.
        InvalidateColorCommandCache(1, temp);

        // Takasın yayındaki katmanı değiştirdiği doğrulanır; değişmediyse
        // logo kopyadan yeniden başlatılır.
        await Task.Delay(120);
        // After a short settle delay, the live layer's foreground file must contain the copy's
        // file name, compared ignoring case.
        var confirm = await GetLayerFileStateAsync(1, layer);
        if (confirm == null || string.IsNullOrEmpty(confirm.Value.File)
            || confirm.Value.File.IndexOf(fileName, StringComparison.OrdinalIgnoreCase) < 0)
        {
            AppLog.Warn($"Logo geçişi doğrulanamadı (katman: '{confirm?.File}'); logo kopyadan yeniden başlatılıyor.");
            // The fallback plays the copy directly on the logo layer from its start, with the same
            // placement.
            await _engine.SendAsync($"PLAY 1-{layer} {path} LOOP {clip.PlaceArgs}");
        }

        // Set on both the swapped path and the fallback path, which makes later swap attempts for
        // this source return early.
        _logoOnAirOptimized = true;
        AppLog.Info("Yayındaki logo kırpılmış kopyaya kesintisiz geçirildi: " + Path.GetFileName(source));
    }

    private int GetLogoFadeFrames()
    {
        // A missing setting, or a zero or negative value, falls back to 10 frames.
        var frames = _appSettings?.Logos?.FadeFrames ?? 10;
        if (frames <= 0)
            frames = 10;

        return frames;
    }

    private int GetLogoFadeDelayMs()
    {
        var frames = GetLogoFadeFrames();

        // Each frame is counted as 30 ms, with a floor of 150 ms. Example: 10 frames give 300 ms;
        // 4 frames give 120, which is raised to 150.
        var totalMs = frames * 30;

        return Math.Max(150, totalMs);
    }

    private async Task ChangeLogoWithFadeAsync(string logoPath)
    {
        // Nothing is sent while disconnected. An empty or missing path fades the current logo out
        // instead.
        if (!_engine.IsConnected)
            return;

        if (string.IsNullOrWhiteSpace(logoPath) || !File.Exists(logoPath))
        {
            await FadeOutAndStopLogoAsync();
            return;
        }

        int layer = GetLogoLayer();
        int fadeFrames = GetLogoFadeFrames();
        int fadeDelayMs = GetLogoFadeDelayMs();

        // Logo katmanında canlı FILTER kartı yoksa hazır kırpılmış kopya kullanılır.
        (string Source, string Place, bool Optimized) play =
            LogoLayerHasSpatialEffects() ? (logoPath, "", false) : AlphaClipOptimizer.ResolveForPlay(logoPath);
        string enginePlayPath = play.Source.Replace("\\", "/");

        try
        {
            // The order is: fade out over fadeFrames, wait for the fade, stop, set opacity to 0 at
            // once in case the timed fade has not finished, start the new file, then fade in after
            // a 120 ms pause.
            await _engine.SendAsync($"MIXER 1-{layer} OPACITY 0 {fadeFrames}");

            await Task.Delay(fadeDelayMs);

            await _engine.SendAsync($"STOP 1-{layer}");
            await _engine.SendAsync($"MIXER 1-{layer} OPACITY 0");

            await _engine.SendAsync(
                $"PLAY 1-{layer} {Amcp.Quote(enginePlayPath)} LOOP{play.Place}");

            // SwapLogoCoreAsync compares against these fields, so they are set before the
            // background swap is started.
            _logoOnAirSource = logoPath;
            _logoOnAirOptimized = play.Optimized;

            // Kopya henüz hazır değilse arkada hazırlanır ve
            // geçiş kesintisiz yapılır.
            if (!play.Optimized && !LogoLayerHasSpatialEffects())
                _ = SwapLogoToOptimizedWhenReadyAsync(logoPath);

            await Task.Delay(120);

            await _engine.SendAsync($"MIXER 1-{layer} OPACITY 1 {fadeFrames}");
        }
        catch (Exception ex)
        {
            // Any engine error is shown to the user. The logo fields hold the new path only if the
            // failure came after PLAY.
            ShowPlayoutError("Logo geçiş hatası:\n" + ex.Message, "Logo Hatası", ex);
        }
    }

    /// <summary>
    /// When disconnected, it returns without touching the tracked state. Otherwise engine errors
    /// during the fade are ignored, and the tracked state is reset to "none" with no path, so the
    /// next item whose category has a logo passes the duplicate check.
    /// </summary>
    private async Task FadeOutAndStopLogoAsync()
    {
        if (!_engine.IsConnected)
            return;

        int layer = GetLogoLayer();
        int fadeFrames = GetLogoFadeFrames();
        int fadeDelayMs = GetLogoFadeDelayMs();

        try
        {
            await _engine.SendAsync($"MIXER 1-{layer} OPACITY 0 {fadeFrames}");

            await Task.Delay(fadeDelayMs);

            await _engine.SendAsync($"STOP 1-{layer}");
        }
        catch
        {
        }

        _currentAutoLogoType = "none";
        _currentAutoLogoPath = null;
        SyncAutoLogoKjState(null);
    }
    private string GetAutoBannerOverlayLogFolder()
    {
        var folder = Path.Combine(AppPaths.LogsDirectory, "bant reklamları");
        // CreateDirectory does nothing when the folder already exists, so calling it on every
        // write is harmless.
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Tabs and line breaks become spaces, so a value can't split a TSV row or column. Null or
    /// blank input returns an empty string.
    /// </summary>
    private string CleanAutoBannerLogText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        return value
            .Replace("\t", " ")
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Trim();
    }

    private async Task WriteAutoBannerOverlayLogAsync(string bannerFilePath)
    {
        // Any failure, such as a locked file, is swallowed, so writing the log never throws into
        // the caller.
        try
        {
            var folder = GetAutoBannerOverlayLogFolder();
            // Rows go into one file per local calendar day, named yyyy-MM-dd with invariant
            // digits. The header is written only when that day's file does not exist yet.
            var logFile = Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".tsv");
            bool needsHeader = !File.Exists(logFile);

            // Every field comes from _currentPlayingItem at the moment of logging; when it is
            // null, the fields are empty.
            var categoryName = CleanAutoBannerLogText(_currentPlayingItem?.CategoryName);

            var groupTitle =
                CleanAutoBannerLogText(
                    !string.IsNullOrWhiteSpace(_currentPlayingItem?.DisplayGroupTitle)
                        ? _currentPlayingItem.DisplayGroupTitle
                        : _currentPlayingItem?.ParentFolderName);

            var itemTitle =
                CleanAutoBannerLogText(
                    !string.IsNullOrWhiteSpace(_currentPlayingItem?.DisplayTitle)
                        ? _currentPlayingItem.DisplayTitle
                        : _currentPlayingItem?.Title);

            string displayVideoText;

            // The video text prefers "group - title", then either part alone, then the file name.
            // Example: group "A" and title "B" give "A - B"; title "B" alone gives "B".
            if (!string.IsNullOrWhiteSpace(groupTitle) && !string.IsNullOrWhiteSpace(itemTitle))
            {
                displayVideoText = groupTitle + " - " + itemTitle;
            }
            else if (!string.IsNullOrWhiteSpace(itemTitle))
            {
                displayVideoText = itemTitle;
            }
            else if (!string.IsNullOrWhiteSpace(groupTitle))
            {
                displayVideoText = groupTitle;
            }
            else
            {
                displayVideoText = CleanAutoBannerLogText(_currentPlayingItem?.FileName);
            }

            // The file column prefers FilePath and falls back to EngineName.
            var videoFile =
                CleanAutoBannerLogText(
                    !string.IsNullOrWhiteSpace(_currentPlayingItem?.FilePath)
                        ? _currentPlayingItem.FilePath
                        : _currentPlayingItem?.EngineName);

            var overlayName =
                CleanAutoBannerLogText(Path.GetFileNameWithoutExtension(bannerFilePath));

            var overlayFile =
                CleanAutoBannerLogText(bannerFilePath);

            // The column order must match the header below: time, category, on-air video, video
            // file, banner name, banner file.
            var line =
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\t" +
                categoryName + "\t" +
                displayVideoText + "\t" +
                videoFile + "\t" +
                overlayName + "\t" +
                overlayFile + Environment.NewLine;

            if (needsHeader)
            {
                var header =
                    "TarihSaat\tKategori\tYayındakiVideo\tVideoDosyası\tBantReklam\tBantReklamDosyası" +
                    Environment.NewLine;

                await File.WriteAllTextAsync(logFile, header);
            }

            await File.AppendAllTextAsync(logFile, line);
        }
        catch
        {
        }
    }

    private string GetPromoOverlayLogFolder()
    {
        var folder = Path.Combine(AppPaths.LogsDirectory, "promolar");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Matches the four promo type constants ignoring case and returns a display name. Unknown
    /// types are returned unchanged, and null becomes empty.
    /// </summary>
    private string GetPromoTypeDisplayName(string? promoType)
    {
        if (string.Equals(promoType, PromoTypeRepeatStart, StringComparison.OrdinalIgnoreCase))
            return "Tekrar Başlangıç";

        if (string.Equals(promoType, PromoTypeRepeatEnd, StringComparison.OrdinalIgnoreCase))
            return "Tekrar Bitiş";

        if (string.Equals(promoType, PromoTypeUpNext, StringComparison.OrdinalIgnoreCase))
            return "Az Sonra";

        if (string.Equals(promoType, PromoTypeInVideo, StringComparison.OrdinalIgnoreCase))
            return "Video İçi Promo";

        return promoType ?? "";
    }

    /// <summary>
    /// Appends one 15-column row per promo play: what is on air, the promo type and label, the
    /// target item and its scheduled start, the promo duration, the key and three media paths.
    /// Errors are swallowed, as in the banner log.
    /// </summary>
    private async Task WritePromoOverlayLogAsync(
        PromoCandidate candidate,
        string cacheVideoPath,
        string htmlPath,
        double promoDurationSeconds)
    {
        try
        {
            if (candidate == null)
                return;

            var folder = GetPromoOverlayLogFolder();
            var logFile = Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".tsv");
            bool needsHeader = !File.Exists(logFile);

            var nowCategory = CleanAutoBannerLogText(_currentPlayingItem?.CategoryName);

            var nowGroup =
                CleanAutoBannerLogText(
                    !string.IsNullOrWhiteSpace(_currentPlayingItem?.DisplayGroupTitle)
                        ? _currentPlayingItem.DisplayGroupTitle
                        : _currentPlayingItem?.ParentFolderName);

            var nowItem =
                CleanAutoBannerLogText(
                    !string.IsNullOrWhiteSpace(_currentPlayingItem?.DisplayTitle)
                        ? _currentPlayingItem.DisplayTitle
                        : _currentPlayingItem?.Title);

            string nowVideoText;

            if (!string.IsNullOrWhiteSpace(nowGroup) && !string.IsNullOrWhiteSpace(nowItem))
            {
                nowVideoText = nowGroup + " - " + nowItem;
            }
            else if (!string.IsNullOrWhiteSpace(nowItem))
            {
                nowVideoText = nowItem;
            }
            else if (!string.IsNullOrWhiteSpace(nowGroup))
            {
                nowVideoText = nowGroup;
            }
            else
            {
                nowVideoText = CleanAutoBannerLogText(_currentPlayingItem?.FileName);
            }

            var nowVideoFile =
                CleanAutoBannerLogText(
                    !string.IsNullOrWhiteSpace(_currentPlayingItem?.FilePath)
                        ? _currentPlayingItem.FilePath
                        : _currentPlayingItem?.EngineName);

            // The target's text and file columns use the same fallback chains as the on-air
            // columns.
            var target = candidate.TargetItem;

            var targetCategory = CleanAutoBannerLogText(target.CategoryName);

            var targetGroup =
                CleanAutoBannerLogText(
                    !string.IsNullOrWhiteSpace(target.DisplayGroupTitle)
                        ? target.DisplayGroupTitle
                        : target.ParentFolderName);

            var targetItem =
                CleanAutoBannerLogText(
                    !string.IsNullOrWhiteSpace(target.DisplayTitle)
                        ? target.DisplayTitle
                        : target.Title);

            string targetText;

            if (!string.IsNullOrWhiteSpace(targetGroup) && !string.IsNullOrWhiteSpace(targetItem))
            {
                targetText = targetGroup + " - " + targetItem;
            }
            else if (!string.IsNullOrWhiteSpace(targetItem))
            {
                targetText = targetItem;
            }
            else if (!string.IsNullOrWhiteSpace(targetGroup))
            {
                targetText = targetGroup;
            }
            else
            {
                targetText = CleanAutoBannerLogText(target.FileName);
            }

            var targetFile =
                CleanAutoBannerLogText(
                    !string.IsNullOrWhiteSpace(target.FilePath)
                        ? target.FilePath
                        : target.EngineName);

            var promoTypeText = CleanAutoBannerLogText(GetPromoTypeDisplayName(candidate.PromoType));
            var labelText = CleanAutoBannerLogText(candidate.Label);
            var keyText = CleanAutoBannerLogText(candidate.Key);

            // An unset start time (DateTime.MinValue) leaves the column empty.
            var targetTimeText =
                candidate.TargetStartTime > DateTime.MinValue
                    ? candidate.TargetStartTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    : "";

            // Formats up to three decimals with trailing zeros dropped: 12.5 gives "12.5", 7.0
            // gives "7", and 3.14159 gives "3.142".
            var durationText = promoDurationSeconds.ToString("0.###", CultureInfo.InvariantCulture);

            var baseMovText = CleanAutoBannerLogText(_promoOverlaySettings.BaseMovPath);
            var cacheVideoText = CleanAutoBannerLogText(cacheVideoPath);
            var htmlText = CleanAutoBannerLogText(htmlPath);

            // Must stay in step with the header's 15 columns and their order.
            var line =
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\t" +
                nowCategory + "\t" +
                nowVideoText + "\t" +
                nowVideoFile + "\t" +
                promoTypeText + "\t" +
                labelText + "\t" +
                targetCategory + "\t" +
                targetText + "\t" +
                targetTimeText + "\t" +
                targetFile + "\t" +
                durationText + "\t" +
                keyText + "\t" +
                baseMovText + "\t" +
                cacheVideoText + "\t" +
                htmlText + Environment.NewLine;

            if (needsHeader)
            {
                var header =
                    "TarihSaat\tYayındakiKategori\tYayındakiVideo\tYayındakiVideoDosyası\tPromoTipi\tPromoEtiketi\tHedefKategori\tHedefPromoVideo\tHedefYayınSaati\tHedefVideoDosyası\tPromoSüresiSn\tPromoKey\tBaseMovDosyası\tCacheVideoDosyası\tHtmlDosyası" +
                    Environment.NewLine;

                await File.WriteAllTextAsync(logFile, header);
            }

            await File.AppendAllTextAsync(logFile, line);
        }
        catch
        {
        }
    }
    /// <summary>
    /// This async void handler is guarded by _isPromoOverlayChecking, so a tick that arrives while
    /// a previous one is still awaiting returns at once. The flag is held separately for the
    /// frosted-glass sync and for the promo check.
    /// </summary>
    private async void PromoOverlayTimer_Tick(object? sender, EventArgs e)
    {
        if (_isPromoOverlayChecking)
            return;

        // The frosted-glass sync runs whenever the engine is up and not recovering, even while
        // filler is active. Its errors are dropped.
        if (_engine.IsConnected && !_engineRecoveryInProgress)
        {
            _isPromoOverlayChecking = true;
            try { await SyncFrostedGlassAsync(); }
            catch { }
            finally { _isPromoOverlayChecking = false; }
        }

        if (!_engine.IsConnected)
            return;

        if (_engineRecoveryInProgress)
            return;

        // Promo checks are skipped while filler is active, but the glass sync above has already
        // run.
        if (_fillerActive)
            return;

        _isPromoOverlayChecking = true;

        try
        {
            await CheckAndPlayPromoOverlayAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Promo kontrolü hata verdi.");
        }
        finally
        {
            _isPromoOverlayChecking = false;
        }
    }

    /// <summary>
    /// Every guard must pass before a candidate is searched. Settings must be present and enabled,
    /// the engine connected, an item on air and not paused, and no promo or banner overlay running.
    /// At least 10 s must have passed since the last promo failure, the item must not be a live
    /// source, and its category must be in the enabled list.
    /// </summary>
    private async Task CheckAndPlayPromoOverlayAsync()
    {
        if (_promoOverlaySettings == null)
            return;

        // Runs before the Enabled check, so the daily set still rolls over while promos are off.
        ResetPromoDailyStateIfNeeded();

        if (!_promoOverlaySettings.Enabled)
            return;

        if (!_engine.IsConnected)
            return;

        if (_currentPlayingItem == null)
            return;

        if (_isPaused)
            return;

        if (_isPromoOverlayPlaying)
            return;

        if ((DateTime.Now - _lastPromoOverlayFailedTime).TotalSeconds < 10)
            return;

        if (_isAutoBannerOverlayPlaying)
            return;

        if (IsLiveSourceItem(_currentPlayingItem))
            return;

        var currentCategory = _currentPlayingItem.CategoryName?.Trim() ?? "";

        if (string.IsNullOrWhiteSpace(currentCategory))
            return;

        if (_promoOverlaySettings.EnabledOnAirCategories == null ||
            _promoOverlaySettings.EnabledOnAirCategories.Count == 0)
        {
            return;
        }

        // Category entries are trimmed and compared ignoring case; null entries never match.
        if (!_promoOverlaySettings.EnabledOnAirCategories.Any(x =>
                string.Equals(x?.Trim(), currentCategory, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        var elapsed = GetCurrentElapsed();
        var itemEnd = GetPlaylistItemEndSeconds(_currentPlayingItem);

        // When no end point is known, the item's duration is used. Without either, there is no
        // remaining time and nothing is shown.
        if (itemEnd <= 0)
            itemEnd = _currentPlayingItem.DurationSeconds;

        if (itemEnd <= 0)
            return;

        double remainingSeconds = itemEnd - elapsed.TotalSeconds;

        // An overrun gives negative remaining time, which is clamped to 0.
        if (remainingSeconds < 0)
            remainingSeconds = 0;

        var candidate = FindPromoCandidate(elapsed.TotalSeconds, remainingSeconds);

        if (candidate == null)
            return;

        // Up-next promos are not filtered by played keys here. Other types are blocked if their
        // key already played for this item or, with PreventSamePromoSameDay, earlier in the promo
        // day.
        if (candidate.PromoType != PromoTypeUpNext)
        {
            if (_playedPromoKeysForCurrentItem.Contains(candidate.Key))
                return;

            if (_promoOverlaySettings.PreventSamePromoSameDay &&
                _playedPromoKeysToday.Contains(candidate.Key))
            {
                return;
            }
        }

        await PlayPromoOverlayAsync(candidate);
    }

    /// <summary>
    /// The promo day starts at 03:00 unless InVideoPromoUntilTime parses as a time. Before that
    /// time, the day still belongs to the previous date. Example with 03:00: 02:30 on day D maps to
    /// 03:00 on D−1, while 03:00 on D maps to D itself, which clears today's played keys. It
    /// expects _promoOverlaySettings to be non-null.
    /// </summary>
    private void ResetPromoDailyStateIfNeeded()
    {
        var resetTime = new TimeSpan(3, 0, 0);

        if (!string.IsNullOrWhiteSpace(_promoOverlaySettings.InVideoPromoUntilTime))
        {
            if (TimeSpan.TryParse(
                _promoOverlaySettings.InVideoPromoUntilTime,
                CultureInfo.InvariantCulture,
                out var parsedResetTime))
            {
                resetTime = parsedResetTime;
            }
        }

        var now = DateTime.Now;

        var resetDate = now.Date.Add(resetTime);

        if (now.TimeOfDay < resetTime)
            resetDate = resetDate.AddDays(-1);

        if (_promoDayResetDate != resetDate)
        {
            _promoDayResetDate = resetDate;
            _playedPromoKeysToday.Clear();
        }
    }

    /// <summary>
    /// Returns the first match in fixed priority: up next, repeat near the end, repeat after the
    /// start, then in-video. A type found inside its window hides the later types for that tick.
    /// </summary>
    private PromoCandidate? FindPromoCandidate(double elapsedSeconds, double remainingSeconds)
    {
        var upNextCandidate = FindUpNextPromoCandidate(remainingSeconds);

        if (upNextCandidate != null)
            return upNextCandidate;

        var repeatEndCandidate = FindRepeatPromoCandidate(
            PromoTypeRepeatEnd,
            elapsedSeconds,
            remainingSeconds);

        if (repeatEndCandidate != null)
            return repeatEndCandidate;

        var repeatStartCandidate = FindRepeatPromoCandidate(
            PromoTypeRepeatStart,
            elapsedSeconds,
            remainingSeconds);

        if (repeatStartCandidate != null)
            return repeatStartCandidate;

        var inVideoCandidate = FindInVideoPromoCandidate(
            elapsedSeconds,
            remainingSeconds);

        if (inVideoCandidate != null)
            return inVideoCandidate;

        return null;
    }
    /// <summary>
    /// Each repeat type is eligible only in a 5-second window. Start: elapsed from the delay up to
    /// delay + 5, so a delay of 60 gives 60–65 s. End: remaining from beforeEnd − 5 up to
    /// beforeEnd, so 30 gives 25–30 s. Any other type value skips both window checks.
    /// </summary>
    private PromoCandidate? FindRepeatPromoCandidate(string promoType, double elapsedSeconds, double remainingSeconds)
    {
        if (_currentPlayingItem == null)
            return null;

        if (promoType == PromoTypeRepeatStart)
        {
            int startDelay = Math.Max(0, _promoOverlaySettings.RepeatPromoAfterStartSeconds);

            if (elapsedSeconds < startDelay)
                return null;

            if (elapsedSeconds > startDelay + 5)
                return null;
        }
        else if (promoType == PromoTypeRepeatEnd)
        {
            int beforeEnd = Math.Max(0, _promoOverlaySettings.RepeatPromoBeforeEndSeconds);

            if (remainingSeconds > beforeEnd)
                return null;

            if (remainingSeconds < beforeEnd - 5)
                return null;
        }

        // The target is a later airing of the same program within the look-ahead. Without a start
        // time there is no key or time to show.
        var repeatItem = FindRepeatOfCurrentItemInLookAhead();

        if (repeatItem == null)
            return null;

        if (!repeatItem.StartTime.HasValue)
            return null;

        var key = BuildPromoKey(promoType, repeatItem, repeatItem.StartTime.Value);

        return new PromoCandidate
        {
            PromoType = promoType,
            TargetItem = repeatItem,
            TargetStartTime = repeatItem.StartTime.Value,
            Label = "TEKRARI",
            Key = key
        };
    }
    /// <summary>
    /// Eligible while remaining time is between beforeEnd − 5 and beforeEnd. Example: 20 gives
    /// 15–20 s. With 3, the lower bound is −2, so anything from 0 to 3 s qualifies, because
    /// remaining time is clamped at 0.
    /// </summary>
    private PromoCandidate? FindUpNextPromoCandidate(double remainingSeconds)
    {
        if (_currentPlayingItem == null)
            return null;

        int beforeEnd = Math.Max(0, _promoOverlaySettings.UpNextBeforeEndSeconds);

        if (remainingSeconds > beforeEnd)
            return null;

        if (remainingSeconds < beforeEnd - 5)
            return null;

        var upNextItem = FindNextAllowedPromoItemAfterCurrent();

        if (upNextItem == null)
            return null;

        if (!upNextItem.StartTime.HasValue)
            return null;

        var key = BuildPromoKey(PromoTypeUpNext, upNextItem, upNextItem.StartTime.Value);

        return new PromoCandidate
        {
            PromoType = PromoTypeUpNext,
            TargetItem = upNextItem,
            TargetStartTime = upNextItem.StartTime.Value,
            Label = "AZ SONRA",
            Key = key
        };
    }

    /// <summary>
    /// The delay and minimum remaining time are floored at 0, and the interval at 30 s, so a
    /// setting of 10 gives 30. The interval is wall-clock time since _lastInVideoPromoTime;
    /// MinValue means none has played yet, so the first one only waits for firstDelay.
    /// </summary>
    private PromoCandidate? FindInVideoPromoCandidate(double elapsedSeconds, double remainingSeconds)
    {
        if (_currentPlayingItem == null)
            return null;

        int firstDelay =
            Math.Max(0, _promoOverlaySettings.InVideoPromoFirstDelaySeconds);

        int interval =
            Math.Max(30, _promoOverlaySettings.InVideoPromoIntervalSeconds);

        int minRemaining =
            Math.Max(0, _promoOverlaySettings.MinRemainingSecondsForInVideoPromo);

        if (elapsedSeconds < firstDelay)
            return null;

        if (remainingSeconds < minRemaining)
            return null;

        if (_lastInVideoPromoTime != DateTime.MinValue)
        {
            if ((DateTime.Now - _lastInVideoPromoTime).TotalSeconds < interval)
                return null;
        }

        var upcomingItem = FindUpcomingInVideoPromoItem();

        if (upcomingItem == null)
            return null;

        if (!upcomingItem.StartTime.HasValue)
            return null;

        var key = BuildPromoKey(
            PromoTypeInVideo,
            upcomingItem,
            upcomingItem.StartTime.Value);

        return new PromoCandidate
        {
            PromoType = PromoTypeInVideo,
            TargetItem = upcomingItem,
            TargetStartTime = upcomingItem.StartTime.Value,
            Label = "BU AKŞAM",
            Key = key
        };
    }

    /// <summary>
    /// Scans forward from the current item's position for an entry with the same duplicate key,
    /// ignoring case, that starts within LookAheadHours (at least 1) of the current start. Entries
    /// without a start time are skipped, and the scan stops at the first entry starting past the
    /// window.
    /// </summary>
    private PlaylistItem? FindRepeatOfCurrentItemInLookAhead()
    {
        if (_currentPlayingItem == null)
            return null;

        if (!_currentPlayingItem.StartTime.HasValue)
            return null;

        var currentStart = _currentPlayingItem.StartTime.Value;

        var lookAheadEnd = currentStart.AddHours(
            Math.Max(1, _promoOverlaySettings.LookAheadHours));

        var duplicateKey = GetPlaylistDuplicateKey(_currentPlayingItem);

        if (string.IsNullOrWhiteSpace(duplicateKey))
            return null;

        // If the current item is not in the list, there is nothing after it to search.
        int currentIndex = _playlistItems.IndexOf(_currentPlayingItem);

        if (currentIndex < 0)
            return null;

        for (int i = currentIndex + 1; i < _playlistItems.Count; i++)
        {
            var candidate = _playlistItems[i];

            if (!candidate.StartTime.HasValue)
                continue;

            if (candidate.StartTime.Value > lookAheadEnd)
                break;

            var candidateKey = GetPlaylistDuplicateKey(candidate);

            if (string.Equals(candidateKey, duplicateKey, StringComparison.OrdinalIgnoreCase))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Unlike the repeat search, there is no time limit: the first later item with a start time and
    /// an allowed up-next category wins. If the current index is not found, the scan starts from
    /// the top, and the current item is skipped by reference.
    /// </summary>
    private PlaylistItem? FindNextAllowedPromoItemAfterCurrent()
    {
        if (_currentPlayingItem == null)
            return null;

        int currentIndex = FindCurrentPlaylistIndexForPromo();

        int start = currentIndex >= 0 ? currentIndex + 1 : 0;

        for (int i = start; i < _playlistItems.Count; i++)
        {
            var candidate = _playlistItems[i];

            if (candidate == null)
                continue;

            if (ReferenceEquals(candidate, _currentPlayingItem))
                continue;

            if (!candidate.StartTime.HasValue)
                continue;

            if (IsUpNextPromoTargetCategoryAllowed(candidate))
                return candidate;
        }

        return null;
    }
}
