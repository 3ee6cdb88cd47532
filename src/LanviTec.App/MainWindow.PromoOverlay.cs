/*
 * Shows promo overlays for upcoming playlist items on top of the current program. Lookup methods
 * walk _playlistItems forward from the playing item and filter by start time, look-ahead window,
 * category lists in _promoOverlaySettings and the played-key sets. PlayPromoOverlayAsync cuts a
 * 30-second WebM clip of the target with ffmpeg and builds an HTML page or uses a template. It
 * then sends STOP and PLAY commands to _engine on a movie layer and an HTML layer, logs the run,
 * and schedules StopPromoOverlayAsync unless a template took over. The _isPromoOverlayPlaying
 * flag, _promoOverlayGeneration and the played-key sets are shared with the reset methods, which
 * clear per-item state when a different item starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Logging;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Services;

namespace LanviTec.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns the index of the playing item in _playlistItems, or -1 when nothing is playing
        /// or no match exists. A reference lookup comes first. When that exact instance is not in
        /// the list, it falls back to the first non-null item whose duplicate key matches ignoring
        /// case.
        /// </summary>
        private int FindCurrentPlaylistIndexForPromo()
        {
            if (_currentPlayingItem == null)
                return -1;

            var directIndex = _playlistItems.IndexOf(_currentPlayingItem);

            if (directIndex >= 0)
                return directIndex;

            // A blank key would equal the key of any other keyless item, so it ends the search
            // with -1 instead of matching an arbitrary entry.
            var key = GetPlaylistDuplicateKey(_currentPlayingItem);

            if (string.IsNullOrWhiteSpace(key))
                return -1;

            for (var i = 0; i < _playlistItems.Count; i++)
            {
                var item = _playlistItems[i];

                // Null entries are skipped before their key is computed.
                if (item == null)
                    continue;

                if (string.Equals(
                    GetPlaylistDuplicateKey(item),
                    key,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// True when the item's trimmed category matches, ignoring case, an entry in either the
        /// on-air list or the in-video list. A null item, a blank category, or both lists null or
        /// empty all give false.
        /// </summary>
        private bool IsUpNextPromoTargetCategoryAllowed(PlaylistItem? item)
        {
            if (item == null)
                return false;

            var category = item.CategoryName?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(category))
                return false;

            // The ?. together with == true turns a null list into false rather than throwing. List
            // entries are trimmed before comparing.
            var allowedInEnabledOnAir = _promoOverlaySettings.EnabledOnAirCategories?
                .Any(x => string.Equals(x?.Trim(), category, StringComparison.OrdinalIgnoreCase)) == true;

            var allowedInVideo = _promoOverlaySettings.InVideoPromoCategories?
                .Any(x => string.Equals(x?.Trim(), category, StringComparison.OrdinalIgnoreCase)) == true;

            return allowedInEnabledOnAir || allowedInVideo;
        }

        /// <summary>
        /// Scans from the item after the playing one and returns the first item that passes every
        /// filter, or null. Only a reference lookup is used, so a playing item that is not in the
        /// list by reference yields null here.
        /// </summary>
        private PlaylistItem? FindUpcomingInVideoPromoItem()
        {
            if (_currentPlayingItem == null)
                return null;

            var currentIndex = _playlistItems.IndexOf(_currentPlayingItem);

            if (currentIndex < 0)
                return null;

            var now = DateTime.Now;
            // The look-ahead is at least one hour, even when LookAheadHours is 0 or negative.
            // Example: LookAheadHours 4 at 20:00 gives maxTime 00:00 the next day.
            var maxTime = now.AddHours(Math.Max(1, _promoOverlaySettings.LookAheadHours));

            for (var i = currentIndex + 1; i < _playlistItems.Count; i++)
            {
                var item = _playlistItems[i];

                if (item.StartTime == null)
                    continue;

                // Items that already started are passed over, not treated as the end of the scan.
                if (item.StartTime.Value < now)
                    continue;

                // Break ends the scan at the first item beyond maxTime, so later items are never
                // examined even if one of them starts earlier.
                if (item.StartTime.Value > maxTime)
                    break;

                if (!IsInsideInVideoPromoTimeLimit(item.StartTime.Value))
                    continue;

                if (!IsPromoTargetCategoryAllowed(item, useInVideoList: true))
                    continue;

                // The key is built from the in-video type, the item and its start time. It is
                // checked against keys played during the current program and, when
                // PreventSamePromoSameDay is set, against today's keys.
                var itemKey = BuildPromoKey(PromoTypeInVideo, item, item.StartTime.Value);

                if (_playedPromoKeysForCurrentItem.Contains(itemKey))
                    continue;

                if (_promoOverlaySettings.PreventSamePromoSameDay &&
                    _playedPromoKeysToday.Contains(itemKey))
                {
                    continue;
                }

                return item;
            }

            return null;
        }

        /// <summary>
        /// True when targetTime lies between now and the next occurrence of the configured
        /// until-time. A blank or unparsable InVideoPromoUntilTime falls back to 03:00. Example: at
        /// 22:00 with 03:00, endWindow starts as today 03:00, which is not after now, so it moves
        /// to tomorrow 03:00; a 01:30 target tomorrow passes and a 04:00 target fails.
        /// </summary>
        private bool IsInsideInVideoPromoTimeLimit(DateTime targetTime)
        {
            var untilText = _promoOverlaySettings.InVideoPromoUntilTime;

            if (string.IsNullOrWhiteSpace(untilText))
                untilText = "03:00";

            // Parsing uses the invariant culture, so "03:00" reads the same on any system locale.
            if (!TimeSpan.TryParse(untilText, CultureInfo.InvariantCulture, out var untilTime))
                untilTime = new TimeSpan(3, 0, 0);

            var now = DateTime.Now;

            var startWindow = now;

            var endWindow = now.Date.Add(untilTime);

            // Using <= means an until-time equal to now also rolls over to the next day, so the
            // window never has zero length.
            if (endWindow <= now)
                endWindow = endWindow.AddDays(1);

            return targetTime >= startWindow && targetTime <= endWindow;
        }

        /// <summary>
        /// Same category test as IsUpNextPromoTargetCategoryAllowed, but against one list chosen by
        /// useInVideoList: true selects InVideoPromoCategories and false selects
        /// EnabledOnAirCategories.
        /// </summary>
        private bool IsPromoTargetCategoryAllowed(
    PlaylistItem? item,
    bool useInVideoList)
        {
            if (item == null)
                return false;

            var category = item.CategoryName?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(category))
                return false;

            List<string>? allowedCategories;

            if (useInVideoList)
            {
                allowedCategories = _promoOverlaySettings.InVideoPromoCategories;
            }
            else
            {
                allowedCategories = _promoOverlaySettings.EnabledOnAirCategories;
            }

            // A null or empty list allows nothing rather than everything.
            if (allowedCategories == null || allowedCategories.Count == 0)
                return false;

            return allowedCategories.Any(x =>
                string.Equals(
                    x?.Trim(),
                    category,
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Puts one promo on air for candidate; stopping happens later through the delayed task or
        /// the template path. It returns without touching any state when the candidate, its target
        /// item, the target path or the target file is missing.
        /// </summary>
        private async Task PlayPromoOverlayAsync(PromoCandidate candidate)
        {
            if (candidate == null)
                return;

            if (candidate.TargetItem == null)
                return;

            if (string.IsNullOrWhiteSpace(candidate.TargetItem.FilePath))
                return;

            if (!File.Exists(candidate.TargetItem.FilePath))
                return;

            // Set before the first await, so code reading the flag during the awaits below sees a
            // promo in progress. Each failure return inside the try clears it, either directly or
            // through StopPromoOverlayAsync.
            _isPromoOverlayPlaying = true;

            // The auto banner is stopped first so the two overlays are not on air together.
            if (_isAutoBannerOverlayPlaying)
            {
                await StopAutoBannerOverlayAsync();
            }

            try
            {
                // Old cache files are pruned on every play, before the new clip is made or reused.
                CleanupOldPromoCacheFiles();

                // An empty path means ffmpeg failed, and the promo is abandoned.
                var cacheVideoPath = await EnsurePromoCacheVideoAsync(candidate.TargetItem);

                if (string.IsNullOrWhiteSpace(cacheVideoPath) || !File.Exists(cacheVideoPath))
                {
                    _isPromoOverlayPlaying = false;
                    return;
                }

                var promoDurationSeconds = await GetPromoBaseMovDurationSecondsAsync();

                // A non-positive base movie duration falls back to 30 seconds, the same length as
                // the cached clip.
                if (promoDurationSeconds <= 0)
                    promoDurationSeconds = 30;

                // Each play takes a new generation number. The delayed stop compares it with the
                // field, so a stop scheduled by an earlier promo does nothing once a newer promo
                // has started.
                var generation = ++_promoOverlayGeneration;

                var templateId = ResolvePromoTemplateId();
                // With no template id, the local HTML page is written now. Otherwise htmlPath
                // holds the TemplateEngineName value, which is used only for logging unless the
                // template fails and the local page replaces it.
                var htmlPath = templateId == null
                    ? CreatePromoHtmlFile(candidate, cacheVideoPath, promoDurationSeconds)
                    : TemplateEngineName(templateId);

                // Configured layers of 10 or below are replaced by the engine's default promo
                // layers.
                var movLayer = GetSafePromoLayer(_promoOverlaySettings.BaseMovLayer, Core.Playout.EngineLayers.PromoMov);
                var htmlLayer = GetSafePromoLayer(_promoOverlaySettings.HtmlLayer, Core.Playout.EngineLayers.PromoHtml);

                // The base movie is used only when its path is set and the file exists; otherwise
                // the movie layer is neither stopped nor played.
                var hasBaseMov =
                    !string.IsNullOrWhiteSpace(_promoOverlaySettings.BaseMovPath) &&
                    File.Exists(_promoOverlaySettings.BaseMovPath);

                var movSource = "";

                if (hasBaseMov)
                {
                    // Backslashes become forward slashes before the path is quoted into the
                    // command.
                    movSource = Amcp.Quote(_promoOverlaySettings.BaseMovPath.Replace("\\", "/"));
                }

                // Both layers are cleared first, and an 80 ms pause separates the stops from the
                // new PLAY commands.
                await _engine.SendAsync($"STOP 1-{htmlLayer}");

                if (hasBaseMov)
                {
                    await _engine.SendAsync($"STOP 1-{movLayer}");
                }

                await Task.Delay(80);

                if (hasBaseMov)
                {
                    var movResponse = await _engine.SendAsync($"PLAY 1-{movLayer} {movSource}");

                    // A rejected PLAY records the failure time and clears both layers through
                    // StopPromoOverlayAsync, which also resets the playing flag.
                    if (!IsEngineSuccess(movResponse))
                    {
                        _lastPromoOverlayFailedTime = DateTime.Now;
                        await StopPromoOverlayAsync();
                        return;
                    }
                }

                var templatePlaying = false;
                if (templateId != null)
                {
                    // The template gets the HTML layer, a second layer two below the lower of the
                    // HTML and movie layers, and the generation number. Example: HtmlLayer 30 and
                    // BaseMovLayer 25 give 23.
                    templatePlaying = await PlayPromoTemplateAsync(
                        templateId,
                        candidate,
                        cacheVideoPath,
                        promoDurationSeconds,
                        htmlLayer,
                        Math.Min(htmlLayer, movLayer) - 2,
                        generation);

                    if (!templatePlaying)
                    {
                        // When the template could not start, the plain HTML page is built as a
                        // fallback and played below.
                        htmlPath = CreatePromoHtmlFile(candidate, cacheVideoPath, promoDurationSeconds);
                    }
                }

                if (!templatePlaying)
                {
                    // The local page is addressed by its file URI, quoted for the command.
                    var htmlUri = Amcp.Quote(new Uri(htmlPath).AbsoluteUri);
                    var htmlResponse = await _engine.SendAsync($"PLAY 1-{htmlLayer} [HTML] {htmlUri}");

                    if (!IsEngineSuccess(htmlResponse))
                    {
                        _lastPromoOverlayFailedTime = DateTime.Now;
                        await StopPromoOverlayAsync();
                        return;
                    }
                }

                // Logging and played-key bookkeeping run only after every PLAY that was sent has
                // succeeded.
                await WritePromoOverlayLogAsync(
                    candidate,
                    cacheVideoPath,
                    htmlPath,
                    promoDurationSeconds);

                LogAsRun(
                    "PROMO",
                    candidate.Label,
                    candidate.PromoType,
                    promoDurationSeconds,
                    cacheVideoPath,
                    null);

                // Up-next promos are left out of both played-key sets, so those sets never
                // suppress them. Other types are recorded for the current item and for today.
                if (candidate.PromoType != PromoTypeUpNext)
                {
                    _playedPromoKeysForCurrentItem.Add(candidate.Key);
                    _playedPromoKeysToday.Add(candidate.Key);
                }

                if (candidate.PromoType == PromoTypeInVideo)
                {
                    // Only in-video promos update this time; ResetPromoOverlayStateForNewItem sets
                    // it back to MinValue.
                    _lastInVideoPromoTime = DateTime.Now;
                }

                // Template playback returns here without scheduling the delayed stop; only the
                // HTML-page path is stopped by the timer below.
                if (templatePlaying)
                    return;

                // The duration is rounded up to whole milliseconds and 300 ms is added. Examples:
                // 30 s gives 30300 ms, and 12.5 s gives 12800 ms.
                var delayMs = (int)Math.Ceiling(promoDurationSeconds * 1000.0) + 300;

                // This is fire-and-forget: the wait runs on the thread pool, and the generation
                // check and the stop run through the window's Dispatcher. Any exception inside is
                // swallowed.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(delayMs);

                        // Inside Task.Run, CheckAccess normally reports false, so the InvokeAsync
                        // branch is the usual one. The direct branch covers already being on the
                        // UI thread.
                        if (!this.Dispatcher.CheckAccess())
                        {
                            await this.Dispatcher.InvokeAsync(async () =>
                            {
                                if (generation != _promoOverlayGeneration)
                                    return;

                                await StopPromoOverlayAsync();
                            });

                            return;
                        }

                        if (generation != _promoOverlayGeneration)
                            return;

                        await StopPromoOverlayAsync();
                    }
                    catch
                    {
                    }
                });
            }
            catch
            {
                // Any exception records the failure time and clears the playing flag without
                // calling StopPromoOverlayAsync.
                _lastPromoOverlayFailedTime = DateTime.Now;
                _isPromoOverlayPlaying = false;
            }
        }

        /// <summary>
        /// Clears the frosted-glass effect on the HTML layer. If the engine is connected, it then
        /// stops the HTML layer and, when a base movie is configured, the movie layer. Errors are
        /// ignored, and the finally block clears the playing flag in every case.
        /// </summary>
        private async Task StopPromoOverlayAsync()
        {
            var movLayer = GetSafePromoLayer(_promoOverlaySettings.BaseMovLayer, Core.Playout.EngineLayers.PromoMov);
            var htmlLayer = GetSafePromoLayer(_promoOverlaySettings.HtmlLayer, Core.Playout.EngineLayers.PromoHtml);

            // hasBaseMov is recomputed from the current settings, so the movie layer is stopped
            // only when a base movie is configured and present right now.
            var hasBaseMov =
                !string.IsNullOrWhiteSpace(_promoOverlaySettings.BaseMovPath) &&
                File.Exists(_promoOverlaySettings.BaseMovPath);

            try
            {
                await StopFrostedGlassAsync(htmlLayer, false, 0);
                if (_engine.IsConnected)
                {
                    await _engine.SendAsync($"STOP 1-{htmlLayer}");

                    if (hasBaseMov)
                    {
                        await _engine.SendAsync($"STOP 1-{movLayer}");
                    }
                }
            }
            catch
            {
            }
            finally
            {
                _isPromoOverlayPlaying = false;
            }
        }

        /// <summary>
        /// Values of 10 or less count as unset. Example: 5 returns fallback, while 11 returns 11.
        /// </summary>
        private int GetSafePromoLayer(int value, int fallback)
        {
            if (value <= 10)
                return fallback;

            return value;
        }

        /// <summary>
        /// The cache folder sits beside the settings file. When the settings path has no directory,
        /// it falls back to a data folder under the common application data path. The folder is
        /// created on every call.
        /// </summary>
        private string GetPromoCacheFolder()
        {
            var dir = Path.Combine(
                Path.GetDirectoryName(AppPaths.SettingsFile) ??
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "LanviTec",
                    "data"),
                "promo-cache");

            Directory.CreateDirectory(dir);

            return dir;
        }

        /// <summary>
        /// Same location rules as GetPromoCacheFolder, but for the generated HTML pages.
        /// </summary>
        private string GetPromoHtmlFolder()
        {
            var dir = Path.Combine(
                Path.GetDirectoryName(AppPaths.SettingsFile) ??
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "LanviTec",
                    "data"),
                "promo-html");

            Directory.CreateDirectory(dir);

            return dir;
        }

        /// <summary>
        /// Returns a 30-second WebM excerpt from the middle of the item's file and reuses a
        /// non-empty cached copy when present. The cache key hashes the source path, the stored
        /// duration, the clip length and the target size, so changing any of them produces a new
        /// file.
        /// </summary>
        private async Task<string> EnsurePromoCacheVideoAsync(PlaylistItem item)
        {
            var cacheFolder = GetPromoCacheFolder();

            var inputPath = item.FilePath ?? "";
            // The literal "30" in the key equals cacheDurationSeconds below.
            var cacheKey = CreateShortHash(
                inputPath +
                "|" +
                item.DurationSeconds.ToString(CultureInfo.InvariantCulture) +
                "|" +
                "30" +
                "|" +
                PromoCacheVideoWidth.ToString() +
                "x" +
                PromoCacheVideoHeight.ToString());

            var outputPath = Path.Combine(cacheFolder, cacheKey + ".webm");
            // ffmpeg writes to a separate temp name that is moved onto outputPath only after
            // success, so a partial write never satisfies the cache check below.
            var tempOutputPath = Path.Combine(cacheFolder, cacheKey + ".yaziliyor.webm");

            if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                return outputPath;

            // Duration falls back from DurationSeconds to ManualDurationSeconds, then to a probe,
            // then to 30 seconds. The cache key above uses DurationSeconds as stored, before these
            // fallbacks.
            var durationSeconds = item.DurationSeconds;

            if (durationSeconds <= 0 && item.ManualDurationSeconds > 0)
                durationSeconds = item.ManualDurationSeconds;

            // A null probe result counts as 0.
            if (durationSeconds <= 0)
                durationSeconds = await Core.Media.YouTubeLive.ProbeDurationAsync(inputPath) ?? 0;

            if (durationSeconds <= 0)
                durationSeconds = 30;

            var cacheDurationSeconds = 30;
            // The start point centres the clip. Example: a 600 s item starts at 285 s. Items
            // shorter than 30 s start at 0 and give a shorter clip.
            var startSeconds = durationSeconds / 2.0 - cacheDurationSeconds / 2.0;

            if (startSeconds < 0)
                startSeconds = 0;

            var ffmpegPath = GetFfmpegPath();

            // Frames are scaled to fit the cache size with the aspect ratio kept, padded and
            // centred to exactly that size, and converted to yuv420p. Output is 25 fps without
            // audio, encoded as VP8 WebM at 2500 kbit/s with realtime speed settings.
            var ffmpegArgs =
                "-y -nostdin -hide_banner -loglevel error " +
                "-ss " + startSeconds.ToString("0.###", CultureInfo.InvariantCulture) + " " +
                "-i \"" + inputPath + "\" " +
                "-t " + cacheDurationSeconds.ToString(CultureInfo.InvariantCulture) + " " +
                "-vf \"scale=" +
                PromoCacheVideoWidth +
                ":" +
                PromoCacheVideoHeight +
                ":force_original_aspect_ratio=decrease," +
                "pad=" +
                PromoCacheVideoWidth +
                ":" +
                PromoCacheVideoHeight +
                ":(ow-iw)/2:(oh-ih)/2," +
                "format=yuv420p\" " +
                "-r 25 -an " +
                "-c:v libvpx " +
                "-deadline realtime " +
                "-cpu-used 5 " +
                "-b:v 2500k " +
                "-f webm " +
                "\"" + tempOutputPath + "\"";

            // ffmpeg gets 90 seconds. A false result, a missing temp file or an empty file all
            // count as failure.
            var ok = await RunProcessWithTimeoutAsync(
                ffmpegPath,
                ffmpegArgs,
                timeoutSeconds: 90);

            // On failure the temp file is removed, and the empty string tells
            // PlayPromoOverlayAsync to abort.
            if (!ok || !File.Exists(tempOutputPath) || new FileInfo(tempOutputPath).Length == 0)
            {
                try
                {
                    if (File.Exists(tempOutputPath))
                        File.Delete(tempOutputPath);
                }
                catch
                {
                }

                return "";
            }

            try
            {
                // Overwrite is allowed, so a file written under the same key in the meantime is
                // replaced.
                File.Move(tempOutputPath, outputPath, true);
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Promo önbellek dosyası taşınamadı: " + outputPath);

                // If the move fails but an output file exists, that file is returned instead of
                // failing.
                return File.Exists(outputPath) ? outputPath : "";
            }

            return outputPath;
        }

        /// <summary>
        /// Returns the first 16 hex characters (8 bytes) of the SHA-256 of the UTF-8 text, in lower
        /// case. Null is hashed as empty.
        /// </summary>
        private string CreateShortHash(string text)
        {
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(text ?? ""));
            return BitConverter.ToString(bytes).Replace("-", "").Substring(0, 16).ToLowerInvariant();
        }

        /// <summary>
        /// Deletes .mp4 and .webm files in the cache folder whose last write is older than
        /// CacheDeleteAfterDays, with a minimum of one day. Per-file and folder errors are
        /// swallowed, so cleanup cannot stop a promo. A leftover temp file also ends in .webm and
        /// falls under the same rule.
        /// </summary>
        private void CleanupOldPromoCacheFiles()
        {
            try
            {
                var folder = GetPromoCacheFolder();
                var days = Math.Max(1, _promoOverlaySettings.CacheDeleteAfterDays);
                // Example: with CacheDeleteAfterDays 7, files last written more than seven days
                // before now are removed.
                var cutoff = DateTime.Now.AddDays(-days);

                foreach (var file in Directory.GetFiles(folder, "*.*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        var ext = Path.GetExtension(file);

                        if (!ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase) &&
                            !ext.Equals(".webm", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (File.GetLastWriteTime(file) < cutoff)
                        {
                            File.Delete(file);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears per-item promo state only when a different item starts. The item id is FilePath,
        /// else EngineName, else Title, compared ignoring case, so calling again with the same item
        /// keeps its played keys. _playedPromoKeysToday is never touched here.
        /// </summary>
        private void ResetPromoOverlayStateForNewItem(PlaylistItem? item)
        {
            if (item == null)
                return;

            var itemId = string.IsNullOrWhiteSpace(item.FilePath)
                ? (string.IsNullOrWhiteSpace(item.EngineName) ? item.Title ?? "" : item.EngineName)
                : item.FilePath;

            if (string.Equals(_promoCurrentPlaylistItemId, itemId, StringComparison.OrdinalIgnoreCase))
                return;

            _promoCurrentPlaylistItemId = itemId;
            _playedPromoKeysForCurrentItem.Clear();
            _lastInVideoPromoTime = DateTime.MinValue;
            _isPromoOverlayPlaying = false;
        }

        /// <summary>
        /// Resets the runtime flags and per-item keys unconditionally, including the checking flag.
        /// Unlike the per-item reset, it leaves _promoCurrentPlaylistItemId and today's keys as
        /// they are.
        /// </summary>
        private void ResetPromoOverlayRuntimeState()
        {
            _isPromoOverlayPlaying = false;
            _isPromoOverlayChecking = false;
            _lastInVideoPromoTime = DateTime.MinValue;
            _playedPromoKeysForCurrentItem.Clear();
        }

        /// <summary>
        /// Writes promo_current.html into the HTML folder, with the font and the cached clip copied
        /// beside it so the page can refer to them by bare relative names. The page and the clip
        /// have fixed names, so each call overwrites the previous promo's files.
        /// </summary>
        private string CreatePromoHtmlFile(
            PromoCandidate candidate,
            string cacheVideoPath,
            double promoDurationSeconds)
        {
            var folder = GetPromoHtmlFolder();

            var fontSourcePath = Path.Combine(
                AppContext.BaseDirectory,
                "Assets",
                "Fonts",
                "Montserrat-ExtraBold.otf");

            var fontFileName = "Montserrat-ExtraBold.otf";
            var fontDestinationPath = Path.Combine(folder, fontFileName);

            if (File.Exists(fontSourcePath))
            {
                try
                {
                    // A failed copy is ignored, and the page uses whatever font file is already in
                    // the folder.
                    File.Copy(fontSourcePath, fontDestinationPath, true);
                }
                catch
                {
                }
            }

            var fontUri = fontFileName;

            var htmlPath = Path.Combine(folder, "promo_current.html");

            var display = GetPromoDisplayTexts(candidate);
            var groupTitle = display.GroupTitle;
            var title = display.Title;
            var timeText = display.TimeText;
            var label = display.Label;

            var cacheVideoFileName = "promo_cache.webm";

            var cacheVideoDestinationPath = Path.Combine(folder, cacheVideoFileName);

            try
            {
                // The same applies to the clip: if the copy fails, the previous promo_cache.webm
                // stays in place.
                File.Copy(cacheVideoPath, cacheVideoDestinationPath, true);
            }
            catch
            {
            }

            var cacheVideoUri = cacheVideoFileName;

            var html = BuildPromoHtml(
                label,
                groupTitle,
                title,
                timeText,
                cacheVideoUri,
                promoDurationSeconds,
                fontUri);

            File.WriteAllText(htmlPath, html, Encoding.UTF8);

            return htmlPath;
        }

        /// <summary>
        /// The label is replaced by a fixed text for the repeat and up-next types, and by a
        /// time-of-day label for in-video; other types keep candidate.Label. Null values become
        /// empty strings.
        /// </summary>
        private (string Label, string GroupTitle, string Title, string TimeText) GetPromoDisplayTexts(PromoCandidate candidate)
        {
            var groupTitle = GetPromoGroupTitle(candidate.TargetItem);
            var title = GetPromoTitle(candidate.TargetItem);
            var timeText = FormatPromoRoundedTime(candidate.TargetStartTime);
            var label = candidate.Label;

            if (candidate.PromoType == PromoTypeRepeatStart ||
                candidate.PromoType == PromoTypeRepeatEnd)
            {
                label = "TEKRARI";
            }
            else if (candidate.PromoType == PromoTypeUpNext)
            {
                label = "AZ SONRA";
            }
            else if (candidate.PromoType == PromoTypeInVideo)
            {
                label = GetDynamicPromoTimeLabel(candidate.TargetStartTime);
            }

            return (label ?? "", groupTitle ?? "", title ?? "", timeText ?? "");
        }

        /// <summary>
        /// Picks a label from the target's time-of-day band: 05–11, 11–16, 16–21, or 21–05.
        /// "Tomorrow" means a later calendar date than today. With the setting off, a fixed evening
        /// label is returned.
        /// </summary>
        private string GetDynamicPromoTimeLabel(DateTime targetTime)
        {
            if (!_promoOverlaySettings.UseDynamicPromoTimeLabel)
                return "BU AKŞAM";

            var now = DateTime.Now;

            // Only calendar dates are compared, so a target on an earlier date is not counted as
            // tomorrow.
            var isTomorrow = targetTime.Date > now.Date;
            var targetTimeOfDay = targetTime.TimeOfDay;

            if (targetTimeOfDay >= new TimeSpan(5, 0, 0) &&
                targetTimeOfDay < new TimeSpan(11, 0, 0))
            {
                return isTomorrow ? "YARIN SABAH" : "BU SABAH";
            }

            if (targetTimeOfDay >= new TimeSpan(11, 0, 0) &&
                targetTimeOfDay < new TimeSpan(16, 0, 0))
            {
                return "BUGÜN";
            }

            if (targetTimeOfDay >= new TimeSpan(16, 0, 0) &&
                targetTimeOfDay < new TimeSpan(21, 0, 0))
            {
                return isTomorrow ? "YARIN AKŞAM" : "BU AKŞAM";
            }

            if (targetTimeOfDay >= new TimeSpan(21, 0, 0) ||
                targetTimeOfDay < new TimeSpan(5, 0, 0))
            {
                // A target tomorrow in the night band still gets "BU GECE" when now is before
                // 05:00 or from 18:00 on. Example: now 19:00 with a target at 01:00 the next day
                // gives "BU GECE", while now 12:00 with a target at 02:00 the next day gives
                // "GECE".
                if (isTomorrow && now.TimeOfDay < new TimeSpan(5, 0, 0))
                    return "BU GECE";

                if (isTomorrow && now.TimeOfDay >= new TimeSpan(18, 0, 0))
                    return "BU GECE";

                if (!isTomorrow)
                    return "BU GECE";

                return "GECE";
            }

            return isTomorrow ? "YARIN" : "BUGÜN";
        }

        /// <summary>
        /// Uses the configured HTML template when it exists and can be filled. Any exception there,
        /// including an empty template, falls back to the built-in page.
        /// </summary>
        private string BuildPromoHtml(
    string label,
    string groupTitle,
    string title,
    string timeText,
    string cacheVideoUri,
    double promoDurationSeconds,
    string fontUri)
        {
            var templatePath = _promoOverlaySettings.HtmlTemplatePath?.Trim() ?? "";

            if (!string.IsNullOrWhiteSpace(templatePath) && File.Exists(templatePath))
            {
                try
                {
                    return BuildPromoHtmlFromTemplate(
                        templatePath,
                        label,
                        groupTitle,
                        title,
                        timeText,
                        cacheVideoUri,
                        promoDurationSeconds,
                        fontUri);
                }
                catch
                {
                }
            }

            return BuildDefaultPromoHtml(
                label,
                groupTitle,
                title,
                timeText,
                cacheVideoUri,
                promoDurationSeconds,
                fontUri);
        }

        private string BuildPromoHtmlFromTemplate(
            string templatePath,
            string label,
            string groupTitle,
            string title,
            string timeText,
            string cacheVideoUri,
            double promoDurationSeconds,
            string fontUri)
        {
            var html = File.ReadAllText(templatePath, Encoding.UTF8);

            if (string.IsNullOrWhiteSpace(html))
                throw new InvalidOperationException("Seçilen promo HTML şablonu boş.");

            // A non-positive duration becomes 8 s. The "0.###" format gives "30s" for 30 and
            // "12.5s" for 12.5.
            var durationSeconds = promoDurationSeconds <= 0 ? 8 : promoDurationSeconds;

            var finalDurationText =
                durationSeconds.ToString("0.###", CultureInfo.InvariantCulture) +
                "s";

            // Every value is HTML-encoded before substitution, including the URIs and the duration
            // text.
            var safeFontUri = HtmlEncode(fontUri);
            var safeDurationText = HtmlEncode(finalDurationText);
            var safeLabel = HtmlEncode(label);
            var safeCacheVideoUri = HtmlEncode(cacheVideoUri);
            var safeGroupTitle = HtmlEncode(groupTitle);
            var safeTitle = HtmlEncode(title);
            var safeTimeText = HtmlEncode(timeText);

            // Placeholders are matched literally and case-sensitively. Every occurrence is
            // replaced, and any other placeholders stay as written.
            html = html
                .Replace("{{fontUri}}", safeFontUri, StringComparison.Ordinal)
                .Replace("{{durationText}}", safeDurationText, StringComparison.Ordinal)
                .Replace("{{label}}", safeLabel, StringComparison.Ordinal)
                .Replace("{{cacheVideoUri}}", safeCacheVideoUri, StringComparison.Ordinal)
                .Replace("{{groupTitle}}", safeGroupTitle, StringComparison.Ordinal)
                .Replace("{{title}}", safeTitle, StringComparison.Ordinal)
                .Replace("{{timeText}}", safeTimeText, StringComparison.Ordinal);

            return html;
        }
    }
}
