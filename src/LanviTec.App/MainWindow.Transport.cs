/*
 * Drives the program output through playlist transport: starting the first item, advancing to the
 * next, stopping, recovering after the engine returns, and applying a weekly schedule on a timer.
 * Button handlers go through RunTransportAsync into PlayNextItemCoreAsync or
 * PlayPlaylistItemAsync, which send LOAD, SEEK, PLAY, STOP or CLEAR commands to the engine and
 * then update the on-air state. That state is shared by every path here: _currentPlayingItem,
 * _currentPlayStartTime, _currentActualStartTime, _elapsedBeforePause, _isPaused, _isAutoAdvancing
 * and _playbackTimer. Advancing removes the previous item from _playlistItems and always takes
 * index 0 as the next item. _transitionFromItem is set only around the play call in
 * PlayNextItemCoreAsync, so prepared-item checks see the previous item only during a transition.
 */
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.IO;
using LanviTec.App.Core.Playout;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Core.Logging;
using LanviTec.App.Views;
using LanviTec.App.Views.Common;
using Microsoft.Win32;
using System;
using System.IO;
using MySqlConnector;
using System.Collections.Concurrent;
using Velopack;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using FontFamily = System.Windows.Media.FontFamily;
using ListBox = System.Windows.Controls.ListBox;
using Application = System.Windows.Application;
using ContentAlignment = System.Drawing.ContentAlignment;
using TextBox = System.Windows.Controls.TextBox;

namespace LanviTec.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Playlist öğesini oynatır: medya erişimini denetler, videoyu veya canlı kaynağı
        /// yayına alır ve video özel ayarlarını uygular.
        /// </summary>
        private async Task<bool> PlayPlaylistItemAsync(PlaylistItem itemToPlay, bool automatic = false)
        {
            // Any exception from the steps below is logged and turned into false, with a message
            // box only for manual plays. Callers treat false as "not on air" and then choose
            // between rollback, waiting, skipping or filler.
            try
            {
                if (itemToPlay == null)
                {
                    return false;
                }

                // The overlay reset runs before any media check, so it also happens for an item
                // that later fails to start.
                ResetAutoBannerOverlayStateForNewItem(itemToPlay);

                // The prepared path applies only to file items that IsPreparedFor accepts against
                // _transitionFromItem. That field is null outside PlayNextItemCoreAsync, so the
                // Start button reaches this check with no previous item.
                bool usePrepared =
                    !IsLiveSourceItem(itemToPlay) &&
                    IsPreparedFor(itemToPlay, _transitionFromItem);

                // Prepared items and live sources skip the media availability probe entirely.
                if (!usePrepared)
                {
                    if (!IsLiveSourceItem(itemToPlay) && CanCheckMediaPath(itemToPlay))
                    {
                        bool mediaAvailable = await IsPlaylistItemMediaAvailableAsync(itemToPlay, 3000);

                        // In automatic mode with auto-skip enabled, there is exactly one retry
                        // after 1 s. If it still fails, the method returns false without a dialog,
                        // so the caller's skip loop can move on. Manual plays, and automatic plays
                        // with auto-skip off, fall through to the dialog below instead.
                        if (!mediaAvailable && automatic && SafetySettings.AutoSkipFailedItems)
                        {
                            await Task.Delay(1000);
                            mediaAvailable = await IsPlaylistItemMediaAvailableAsync(itemToPlay, 3000);

                            if (!mediaAvailable)
                            {
                                AppLog.Warn("Otomatik geçiş: medya dosyasına erişilemiyor: " + GetPlaylistItemFileSystemPath(itemToPlay));
                                return false;
                            }
                        }

                        if (!mediaAvailable)
                        {
                            // Playback continues past this point only when the dialog call returns
                            // true; a false result aborts with no engine command sent.
                            if (!await WaitForMediaConnectionWithDialogAsync(itemToPlay, "Oynatılacak medya dosyasına erişilemiyor."))
                            {
                                return false;
                            }
                        }
                    }
                }

                // This runs only after the availability checks pass, so an item that fails the
                // probe leaves the list order untouched.
                MoveItemToTopAndRemovePrevious(itemToPlay);

                if (IsLiveSourceItem(itemToPlay))
                {
                    // Decklink öncesi aktif PLAY glitch yapıyor — CLEAR 3 + 300ms
                    if (IsDecklinkPlaylistItem(itemToPlay))
                    {
                        // Errors from the clear and the placeholder update are swallowed, so a
                        // failed CLEAR never stops the PLAY attempt that follows.
                        try
                        {
                            await _engine.SendAsync("CLEAR 3");
                            ResetSourceLoading(LeftPanelMode.Camera);
                            DecklinkPreviewPlaceholderText.Visibility = Visibility.Visible;
                            await Task.Delay(300);
                        }
                        catch { }
                    }

                    // For live sources, the colour command and the web-source load both happen
                    // before PlayOnProgramAsync, in this order.
                    await SendMainVideoColorBeforePlayAsync(itemToPlay);
                    await EnsureWebSourceLoadedAsync(itemToPlay);

                    string playResult = await PlayOnProgramAsync(itemToPlay);
                    if (!IsEngineSuccess(playResult))
                    {
                        // The play command is passed through Amcp.MaskSecrets before it is logged
                        // or shown. Automatic mode only logs, so an unattended advance never
                        // blocks on a modal dialog.
                        AppLog.Warn("Canlı kaynak oynatılamadı: " + Amcp.MaskSecrets(BuildProgramPlayCommand(itemToPlay)) + " -> " + playResult.Trim());
                        if (!automatic)
                        {
                            AppMessageBox.Show(
                                "Canlı kaynak oynatılamadı:\n\n" +
                                "Komut:\n" + Amcp.MaskSecrets(BuildProgramPlayCommand(itemToPlay)) + "\n\n" +
                                "Yayın motoru cevabı:\n" + playResult,
                                "Yayın Hatası",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        }
                        return false;
                    }
                }
                else
                {
                    // For file items, the prepared PLAY is tried first; if it is not used or it
                    // fails, playedPrepared stays false and the LOAD path below runs.
                    bool playedPrepared = false;
                    string playResult = "";

                    if (usePrepared)
                    {
                        // The prepared slot is invalidated before PLAY is sent, so it is not
                        // reused whether this PLAY succeeds or fails.
                        InvalidatePreparedNext();
                        await SendMainVideoColorBeforePlayAsync(itemToPlay);

                        // The prepared item is already loaded on the engine, so only PLAY is sent.
                        // A failure here does not return; it falls back to a full LOAD.
                        string preparedResult = await _engine.SendAsync("PLAY 1-10");
                        if (IsEngineSuccess(preparedResult))
                        {
                            playedPrepared = true;
                            playResult = preparedResult;
                        }
                        else
                        {
                            AppLog.Warn("Hazırlanan video oynatılamadı, normal yükleme deneniyor: " + preparedResult.Trim());
                        }
                    }

                    if (!playedPrepared)
                    {
                        // Invalidating again covers the case where the prepared path was never
                        // tried, so a stale prepared item cannot survive a normal load.
                        InvalidatePreparedNext();
                        string playPath = GetPlayPath(itemToPlay);
                        int startFrame = GetPlayStartFrame(itemToPlay);
                        await SendMainVideoColorBeforePlayAsync(itemToPlay);

                        // The path is quoted through Amcp.Quote, and the item's audio routing
                        // arguments are appended to the same LOAD command.
                        string loadResult = await _engine.SendAsync(
                            "LOAD 1-10 " + Amcp.Quote(playPath) + AudioRouting.CommandArgs(itemToPlay));
                        if (!IsEngineSuccess(loadResult))
                        {
                            // In automatic mode a LOAD failure just returns false. In manual mode,
                            // a true result from the dialog restarts the whole method with
                            // automatic false, re-running every check; this repeats for as long as
                            // the dialog keeps returning true and LOAD keeps failing.
                            AppLog.Warn("LOAD başarısız: " + playPath + " -> " + loadResult.Trim());
                            if (automatic)
                            {
                                return false;
                            }
                            return await WaitForMediaConnectionWithDialogAsync(itemToPlay,
                                    "Yayın motoru videoyu LOAD edemedi.\n\nYayın motoru cevabı:\n" + loadResult)
                                && await PlayPlaylistItemAsync(itemToPlay, false);
                        }

                        // Motor LOAD sonrası parçayı çözmesi için kısa bekleme
                        await Task.Delay(120);

                        // SEEK is sent only when the trim-in frame is above 0. A failed SEEK
                        // raises only a warning alarm, and PLAY still runs from the start of the
                        // clip.
                        if (startFrame > 0)
                        {
                            string seekResult = await _engine.SendAsync("CALL 1-10 SEEK " + startFrame);
                            if (!IsEngineSuccess(seekResult))
                            {
                                ShowAlarm("Video trim başlangıcına alınamadı, baştan oynatılıyor: " + GetPlaylistItemFullDisplayName(itemToPlay), AlarmLevel.Warning);
                            }
                        }

                        // A PLAY failure is handled like a LOAD failure: automatic returns false,
                        // while manual waits on the dialog and then retries the whole method.
                        playResult = await _engine.SendAsync("PLAY 1-10");
                        if (!IsEngineSuccess(playResult))
                        {
                            AppLog.Warn("PLAY başarısız: " + playPath + " -> " + playResult.Trim());
                            if (automatic)
                            {
                                return false;
                            }
                            bool retryReady = await WaitForMediaConnectionWithDialogAsync(itemToPlay,
                                "Yayın motoru videoyu PLAY edemedi.\n\nYayın motoru cevabı:\n" + playResult);
                            return retryReady && await PlayPlaylistItemAsync(itemToPlay, false);
                        }
                    }

                    // The volume is clamped into (0, 2]. A value of 0 or below becomes 1.0, and
                    // anything above 2.0 becomes 2.0. For example, 2.5 becomes 2.0 and 0.6 stays
                    // 0.6; the slider then shows 60 and the text shows "60".
                    double itemVolume = itemToPlay.VideoVolume;
                    if (itemVolume <= 0)
                    {
                        itemVolume = 1.0;
                    }

                    if (itemVolume > 2.0)
                    {
                        itemVolume = 2.0;
                    }

                    UpdateLoudnessGainForItem(itemToPlay);
                    await SetProgramVolumeAsync(itemVolume);

                    // _isProgramVolumeInitializing is raised only while the slider and the text
                    // are set from code, then lowered again. Code reading it can tell this update
                    // apart from an operator change.
                    _programVolume = itemVolume;
                    _isProgramVolumeInitializing = true;
                    ProgramVolumeSlider.Value = itemVolume * 100;
                    ProgramVolumeText.Text = ((int)(itemVolume * 100)).ToString();
                    _isProgramVolumeInitializing = false;
                }

                // From here on, the code runs for both live and file items. A negative trim-in is
                // treated as 0.
                double startSeconds = GetPlaylistItemStartSeconds(itemToPlay);

                if (startSeconds < 0)
                {
                    startSeconds = 0;
                }

                _currentPlayingItem = itemToPlay;
                _currentPlayStartTime = DateTime.Now;
                // _currentActualStartTime is backdated by the trim-in, so now minus this value
                // gives the media position. With a 30 s trim-in, it is set 30 s before
                // _currentPlayStartTime.
                _currentActualStartTime = DateTime.Now - TimeSpan.FromSeconds(startSeconds);

                // Gerçek oynatılan pozisyon (TRIM İN) saklansın — ilerleme çubuğu doğru başlasın
                _elapsedBeforePause = TimeSpan.FromSeconds(startSeconds);
                _isPaused = false;
                _isAutoAdvancing = false;

                UpdateProgramInfo(itemToPlay);
                SetPauseResumeButton(false);

                double endSeconds = GetPlaylistItemEndSeconds(itemToPlay);

                // The end falls back to the full duration when it is unset or past the clip end.
                // For example, with a duration of 600, a trim-out of 0 or 700 gives 600, while 540
                // stays 540.
                if (endSeconds <= 0 || endSeconds > itemToPlay.DurationSeconds)
                {
                    endSeconds = itemToPlay.DurationSeconds;
                }

                // The total is the trim-out itself, not trim-out minus trim-in. With start 30 and
                // end 540, the total is 540, elapsed is 30, remaining is 510, and the bar shows
                // about 5.56%. A total of 0, such as a live item with no duration, keeps the bar
                // at 0 instead of dividing by zero.
                TimeSpan itemDuration = TimeSpan.FromSeconds(endSeconds);
                TimeSpan elapsed = TimeSpan.FromSeconds(startSeconds);
                TimeSpan remaining = itemDuration - elapsed;

                if (remaining < TimeSpan.Zero)
                {
                    remaining = TimeSpan.Zero;
                }

                VideoTotalTimeText.Text = ToClockText(itemDuration);
                VideoElapsedTimeText.Text = ToClockText(elapsed);
                VideoRemainingTimeText.Text = ToClockText(remaining);
                VideoProgressBar.Value =
                    itemDuration.TotalSeconds > 0
                    ? Math.Min(100, (elapsed.TotalSeconds / itemDuration.TotalSeconds) * 100.0)
                    : 0;

                PlaylistDataGrid.ScrollIntoView(itemToPlay);

                MarkRegularItemOnAir();

                // A successful start clears the program media access failure counter, so later
                // access checks count from zero for this item.
                _programMediaAccessFailures = 0;

                // Video logo/KJ katmanlarını başlat
                try
                {
                    // A failure here is only logged and raised as a warning alarm; the item still
                    // counts as played and the method returns true.
                    await ApplyVideoSpecialSettingsAsync(itemToPlay);
                }
                catch (Exception specialEx)
                {
                    AppLog.Warn(specialEx, "Video özel ayarları uygulanamadı.");
                    ShowAlarm("Videonun logo/KJ ayarları uygulanamadı: " + specialEx.Message, AlarmLevel.Warning);
                }

                // These bookkeeping steps run only on a successful start: recalculating the list,
                // starting the timer, saving the session, and writing the as-run entry.
                RecalculatePlaylist();
                _playbackTimer.Start();
                SavePlayoutSessionState();
                WriteAsRun("YAYINA ÇIKTI", itemToPlay, null);

                return true;
            }
            catch (Exception ex)
            {
                // The null-conditional access keeps the log call safe when the exception happened
                // with a null item.
                AppLog.Error(ex, "Video oynatılamadı: " + itemToPlay?.DisplayTitle);

                if (!automatic)
                {
                    AppMessageBox.Show("Video oynatılamadı:\n" + ex.Message, "Hata");
                }

                return false;
            }
        }

        /// <summary>
        /// A match on either SourceType or MediaType, ignoring case, is enough to count as
        /// Decklink.
        /// </summary>
        private bool IsDecklinkPlaylistItem(PlaylistItem item)
        {
            if (item == null)
            {
                return false;
            }

            return
                string.Equals(item.SourceType, "decklink", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.MediaType, "decklink", StringComparison.OrdinalIgnoreCase);
        }

        // Canlı kaynağın kimlik anahtarı: Decklink için cihaz + format, NDI için kaynak adı.
        private string GetLiveSourceIdentityKey(PlaylistItem item)
        {
            if (item == null)
            {
                return "";
            }

            // An empty SourceType falls back to MediaType, and the result is trimmed and
            // lowercased before it is compared.
            string sourceType = item.SourceType;

            if (string.IsNullOrWhiteSpace(sourceType))
            {
                sourceType = item.MediaType;
            }

            sourceType = (sourceType ?? "").Trim().ToLowerInvariant();

            if (sourceType == "decklink")
            {
                // A Decklink item with no device name defaults to "1", and one with no format
                // defaults to "1080p5000" before normalization. The whole key is lowercased, so "
                // 2 " with no format becomes "decklink|2|" plus the normalized default.
                string device = string.IsNullOrWhiteSpace(item.SourceName) ? "1" : item.SourceName.Trim();
                string format = NormalizeDecklinkFormat(
                    string.IsNullOrWhiteSpace(item.SourceFormat) ? "1080p5000" : item.SourceFormat.Trim());

                return ("decklink|" + device + "|" + format).ToLowerInvariant();
            }

            if (sourceType == "ndi")
            {
                // For NDI, EngineName is preferred over SourceName. Backslashes become slashes,
                // and surrounding quotes are trimmed. For example, "\"HOST\\Cam 1\"" yields
                // "ndi|host/cam 1".
                string ndiName = !string.IsNullOrWhiteSpace(item.EngineName) ? item.EngineName : item.SourceName;
                ndiName = (ndiName ?? "").Trim().Replace("\\", "/").Trim('"').ToLowerInvariant();

                return "ndi|" + ndiName;
            }

            // Any other source type returns an empty key, and IsSameLiveSource treats that as
            // never the same source.
            return "";
        }

        /// <summary>
        /// The check is true only when both items are live, both keys are non-empty, and the keys
        /// match ignoring case.
        /// </summary>
        private bool IsSameLiveSource(PlaylistItem previousItem, PlaylistItem nextItem)
        {
            if (previousItem == null || nextItem == null)
            {
                return false;
            }

            if (!IsLiveSourceItem(previousItem) || !IsLiveSourceItem(nextItem))
            {
                return false;
            }

            string previousKey = GetLiveSourceIdentityKey(previousItem);
            string nextKey = GetLiveSourceIdentityKey(nextItem);

            if (string.IsNullOrWhiteSpace(previousKey) || string.IsNullOrWhiteSpace(nextKey))
            {
                return false;
            }

            return string.Equals(previousKey, nextKey, StringComparison.OrdinalIgnoreCase);
        }

        // Aynı canlı kaynak sıradaki öğe olarak yeniden oynatılmadan devam eder.
        private async Task ContinueSameLiveSourceAsNextItemAsync(PlaylistItem nextItem)
        {
            // No engine command is sent here; the source already on air keeps running, and only
            // the on-air bookkeeping switches to the next item.
            if (nextItem == null)
            {
                return;
            }

            ResetAutoBannerOverlayStateForNewItem(nextItem);
            MoveItemToTopAndRemovePrevious(nextItem);

            // Elapsed time always restarts at 0 for a continued source, so trim-in is ignored on
            // this path.
            double startSeconds = 0;

            // The end time falls back in order: item end seconds, then DurationSeconds, then
            // ManualDurationSeconds, then 3600. An item with all of these at zero shows a one-hour
            // total with 0 elapsed.
            double endSeconds = GetPlaylistItemEndSeconds(nextItem);

            if (endSeconds <= 0 && nextItem.DurationSeconds > 0)
            {
                endSeconds = nextItem.DurationSeconds;
            }

            if (endSeconds <= 0 && nextItem.ManualDurationSeconds > 0)
            {
                endSeconds = nextItem.ManualDurationSeconds;
            }

            if (endSeconds <= 0)
            {
                endSeconds = 3600;
            }

            _currentPlayingItem = nextItem;
            _currentPlayStartTime = DateTime.Now;
            _currentActualStartTime = DateTime.Now;
            _elapsedBeforePause = TimeSpan.Zero;
            _isPaused = false;
            _isAutoAdvancing = false;

            UpdateProgramInfo(nextItem);
            SetPauseResumeButton(false);

            {
                TimeSpan itemDuration = TimeSpan.FromSeconds(endSeconds);
                TimeSpan elapsed = TimeSpan.FromSeconds(startSeconds);
                TimeSpan remaining = itemDuration - elapsed;

                if (remaining < TimeSpan.Zero)
                {
                    remaining = TimeSpan.Zero;
                }

                VideoTotalTimeText.Text = ToClockText(itemDuration);
                VideoElapsedTimeText.Text = ToClockText(elapsed);
                VideoRemainingTimeText.Text = ToClockText(remaining);
                VideoProgressBar.Value =
                    itemDuration.TotalSeconds > 0
                    ? Math.Min(100, (elapsed.TotalSeconds / itemDuration.TotalSeconds) * 100.0)
                    : 0;

                PlaylistDataGrid.ScrollIntoView(nextItem);

                // Errors from the special settings are swallowed silently here, unlike
                // PlayPlaylistItemAsync, which logs them and raises an alarm.
                try
                {
                    await ApplyVideoSpecialSettingsAsync(nextItem);
                }
                catch
                {
                }

                RecalculatePlaylist();
                // The grid is refreshed explicitly on this path because no play command goes
                // through PlayPlaylistItemAsync.
                PlaylistDataGrid.Items.Refresh();

                MarkRegularItemOnAir();

                _playbackTimer.Start();
                SavePlayoutSessionState();
                WriteAsRun("YAYINA ÇIKTI", nextItem, "Aynı canlı kaynak devam ediyor");
            }
        }

        // -----------------------------
        // Başlat butonu
        // Başlat her zaman listenin İLK öğesini baştan yayına alır.
        // -----------------------------
        private async void PlayProgramButton_Click(object sender, RoutedEventArgs e)
        {
            // The first item is captured before the confirmation dialog. The dialog appears only
            // when something is on air and filler is not active; its default button is No, and any
            // answer other than Yes cancels.
            try
            {
                if (_playlistItems.Count == 0)
                {
                    AppMessageBox.Show("Yayın listesi boş.", "Uyarı");
                    return;
                }

                PlaylistItem firstItem = _playlistItems[0];

                if (
                    _currentPlayingItem != null &&
                    !_fillerActive &&
                    AppMessageBox.Show(
                        "Şu an yayında: " + GetPlaylistItemFullDisplayName(_currentPlayingItem) +
                        "\n\nBAŞLAT, listenin ilk öğesini BAŞTAN yayına alır.\n" +
                        "Yayındaki program kesilip baştan başlatılsın mı?",
                        "Başlat",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    return;
                }

                // Start calls PlayPlaylistItemAsync directly, without PlayNextItemCoreAsync, so
                // the current item is not removed and _transitionFromItem stays null.
                await RunTransportAsync("Başlat", () => PlayPlaylistItemAsync(firstItem, false));
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Başlat işlemi hata verdi.");
                ShowAlarm("Başlat işlemi tamamlanamadı: " + ex.Message, AlarmLevel.Error);
            }
        }

        private async void NextButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await PlayNextItemAsync();
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Sonraki işlemi hata verdi.");
                ShowAlarm("Sonraki öğeye geçilemedi: " + ex.Message, AlarmLevel.Error);
            }
        }

        // Manuel SONRAKİ: sıradaki öğeye geçer, geçiş gerçekleşirse bildirim gönderir.
        private async Task PlayNextItemAsync()
        {
            // The title is captured before the transition. The notification is sent only when
            // RunTransportAsync returns true, and then it names the item that is now on air.
            string before = _currentPlayingItem?.DisplayTitle;
            if (await RunTransportAsync("Sonraki",
                    () => PlayNextItemCoreAsync(false)))
            {
                NotifyNextPressed(before, "Playout");
            }
        }

        // SONRAKİ gerçekleştiğinde bildirim gönderilir.
        private void NotifyNextPressed(string before, string where)
        {
            string eventName = "sonraki";
            string title = "SONRAKİ'ye basıldı";
            // With "A" before and "B" after, the body reads "A → B (Playout)". When nothing is on
            // air after the advance, the fixed end-of-list text takes B's place. Each notification
            // gets a fresh GUID.
            string body = (string.IsNullOrWhiteSpace(before) ? "" : before + " → ")
                          + (_currentPlayingItem?.DisplayTitle ?? "(liste sonu / dolgu)")
                          + " (" + where + ")";
            Core.Notifications.Notifier.Send(eventName, title, body,
                System.Guid.NewGuid().ToString());
        }

        // Operatör komutu bildirimi — o an yayında olan öğe de bildirime eklenir.
        private void NotifyOperatorAction(string olay, string baslik)
        {
            PlaylistItem cur = _currentPlayingItem;
            // The body is the on-air title, followed by its parent folder in parentheses when
            // there is one, or a fixed "nothing on air" text.
            string body = cur != null
                ? cur.DisplayTitle + (string.IsNullOrWhiteSpace(cur.ParentFolderName)
                    ? "" : " (" + cur.ParentFolderName + ")")
                : "Yayında öğe yok.";
            Core.Notifications.Notifier.Send(olay, baslik, body,
                System.Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Sırayı ilerletir. Manuel ve otomatik geçiş aynı yoldan yürür; ayrımı
        /// "automatic" bayrağı belirler.
        /// </summary>
        private async Task PlayNextItemCoreAsync(bool automatic)
        {
            // Yeni başlayan öğe için ağ/medya erişim izleme durumu sıfırlanır.
            _networkPlaybackFaultActive = false;
            _networkFaultItem = null;
            _networkFaultElapsedSeconds = 0;
            _lastProgramMediaAccessCheckTime = DateTime.MinValue;
            _programMediaAccessFailures = 0;

            // An empty list before advancing stops the timer and starts filler in automatic mode;
            // in manual mode it only shows a message.
            if (_playlistItems.Count == 0)
            {
                if (automatic)
                {
                    _playbackTimer.Stop();

                    await PlayFillerAsync("Yayın listesi boş");
                }
                else
                {
                    AppMessageBox.Show("Playlist boş.", "Uyarı");
                }

                return;
            }

            // The previous item and its timing state are snapshotted, so a failed manual advance
            // can put them back exactly as they were.
            PlaylistItem previousItem = _currentPlayingItem;

            DateTime? previousPlayStart = _currentPlayStartTime;
            DateTime? previousActualStart = _currentActualStartTime;
            TimeSpan previousElapsedBeforePause = _elapsedBeforePause;
            bool previousPaused = _isPaused;

            // The previous item leaves the list and the on-air state is cleared before the next
            // item is chosen, so the next item is always the new head at index 0.
            if (previousItem != null && _playlistItems.Contains(previousItem))
            {
                _playlistItems.Remove(previousItem);
            }

            _currentPlayingItem = null;
            _currentPlayStartTime = null;
            _currentActualStartTime = null;
            _elapsedBeforePause = TimeSpan.Zero;
            _isPaused = false;

            // When removing the previous item empties the list, the end-of-list handling runs
            // instead of any play attempt.
            if (_playlistItems.Count == 0)
            {
                await HandlePlaylistEndAsync(automatic);

                return;
            }

            PlaylistItem nextItem = _playlistItems[0];

            // The same live source continues without a reload or a STOP, and the session is saved
            // before returning.
            if (IsSameLiveSource(previousItem, nextItem))
            {
                await ContinueSameLiveSourceAsNextItemAsync(nextItem);
                SavePlayoutSessionState();

                return;
            }

            // Canlı kaynaktan başka bir canlı kaynağa geçişte önce program durdurulur.
            if (previousItem != null
                && IsLiveSourceItem(previousItem)
                && IsLiveSourceItem(nextItem)
                && !IsRoutedLiveItem(nextItem))
            {
                // STOP is skipped when the engine is disconnected or when IsRoutedLiveItem accepts
                // the next item. Errors are swallowed, and the 300 ms pause happens only after a
                // STOP was sent.
                try
                {
                    if (_engine.IsConnected)
                    {
                        await _engine.SendAsync("STOP 1-10");
                        await Task.Delay(300);
                    }
                }
                catch
                {
                }
            }

            // The finally block clears _transitionFromItem even when the play call throws, so the
            // previous item never leaks into a later Start.
            _transitionFromItem = previousItem;

            bool played;
            try
            {
                played = await PlayPlaylistItemAsync(nextItem, automatic);
            }
            finally
            {
                _transitionFromItem = null;
            }

            // Rollback happens only for a manual advance whose previous item still shows in the
            // engine's INFO. The previous item is reinserted at the head, its snapshot is
            // restored, and the timer restarts only if it was not paused. Otherwise, a failed
            // manual advance leaves nothing on air and the previous item out of the list.
            if (!played && !automatic && previousItem != null)
            {
                // Manuel geçişte açılamayan öğe, hâlâ oynayan önceki yayını kesmez.
                if (await IsProgramStillPlayingAsync(previousItem))
                {
                    if (!_playlistItems.Contains(previousItem))
                    {
                        _playlistItems.Insert(0, previousItem);
                    }

                    _currentPlayingItem = previousItem;
                    _currentPlayStartTime = previousPlayStart;
                    _currentActualStartTime = previousActualStart;
                    _elapsedBeforePause = previousElapsedBeforePause;
                    _isPaused = previousPaused;

                    UpdateProgramInfo(previousItem);
                    RecalculatePlaylist();
                    PlaylistDataGrid.Items.Refresh();

                    if (!previousPaused)
                    {
                        _playbackTimer.Start();
                    }

                    ShowAlarm(
                        "Sıradaki öğe başlatılamadı; önceki yayın kesilmeden sürüyor: " + GetPlaylistItemFullDisplayName(previousItem),
                        AlarmLevel.Warning);

                    SavePlayoutSessionState();

                    return;
                }
            }

            // Yayın motoruna ulaşılamıyorsa öğe atlanmaz; motor dönünce liste buradan devam eder.
            if (!played && automatic && !_engine.IsConnected)
            {
                MarkPlaylistWaitingForEngine(nextItem);
                SavePlayoutSessionState();

                return;
            }

            // Medya deposuna erişilemiyorsa atlama zinciri başlatılmaz.
            if (!played && automatic && await IsMediaStorageOutageAsync(nextItem))
            {
                await EnterMediaOutageAsync(nextItem, 0,
                    "Sıradaki öğe açılamadı.");

                return;
            }

            // The skip loop removes each failing head item and tries the new head with automatic
            // true. Before every skip it re-checks the engine connection and media storage. With
            // 11 failing items, 10 are skipped after 11 play attempts; the 11th stays at the head
            // and filler starts.
            if (!played && automatic && SafetySettings.AutoSkipFailedItems)
            {
                int skips = 0;
                // Closing the app also ends the loop, and with played still false, filler is
                // requested below.
                while (!played && skips < 10 && !_isClosingApp)
                {
                    // Motor denemeler arasında düşerse kalan öğeler atlanmaz.
                    if (!_engine.IsConnected)
                    {
                        MarkPlaylistWaitingForEngine(nextItem);
                        SavePlayoutSessionState();

                        return;
                    }

                    // Medya deposu erişilemez hale geldiyse atlama durur.
                    if (await IsMediaStorageOutageAsync(nextItem))
                    {
                        await EnterMediaOutageAsync(nextItem, 0,
                            "Sıradaki öğeler açılamıyor.");

                        return;
                    }

                    skips++;
                    string skippedDisplayName = GetPlaylistItemFullDisplayName(nextItem);
                    WriteAsRun("ATLANDI", nextItem, "Oynatılamadı (dosya yok veya yayın motoru hatası)");
                    ShowAlarm(
                        "Oynatılamayan öğe atlandı: " + skippedDisplayName,
                        AlarmLevel.Error);

                    if (_playlistItems.Contains(nextItem))
                    {
                        _playlistItems.Remove(nextItem);
                    }

                    RecalculatePlaylist();

                    if (_playlistItems.Count == 0)
                    {
                        await HandlePlaylistEndAsync(true);
                        SavePlayoutSessionState();

                        return;
                    }

                    nextItem = _playlistItems[0];
                    played = await PlayPlaylistItemAsync(nextItem, true);
                }

                if (!played)
                {
                    await PlayFillerAsync(
                        "Art arda 10 öğe oynatılamadı");
                }
            }
            else if (!played && automatic)
            {
                await PlayFillerAsync(
                    "Sıradaki öğe oynatılamadı: " + GetPlaylistItemFullDisplayName(nextItem));
            }

            // Every path that reaches here saves the session, whether the item played or filler
            // was started.
            SavePlayoutSessionState();
        }

        /// <summary>
        /// Öğenin yayın motorunda hâlâ oynayıp oynamadığını INFO yanıtından denetler.
        /// </summary>
        private async Task<bool> IsProgramStillPlayingAsync(PlaylistItem item)
        {
            try
            {
                if (!_engine.IsConnected)
                {
                    return false;
                }

                // The INFO reply is HTML-decoded before matching; a null reply is treated as empty
                // text.
                string currentInfo = WebUtility.HtmlDecode(await _engine.SendAsync("INFO 1-10") ?? "");

                if (IsLiveSourceItem(item))
                {
                    // The ?? operator falls back to SourceName only when EngineName is null, not
                    // when it is empty. An empty name always returns false.
                    string sourceName = (item.EngineName ?? item.SourceName ?? "").Trim();
                    return sourceName.Length > 0 && currentInfo.IndexOf(sourceName, StringComparison.OrdinalIgnoreCase) >= 0;
                }

                // Slashes are turned into backslashes before the file name is taken, so
                // "clips/news/intro.mov" gives "intro". Matching is a case-insensitive substring
                // search on the INFO text.
                string mediaName = Path.GetFileNameWithoutExtension(GetPlayPath(item).Replace("/", "\\"));
                return mediaName.Length > 0 && currentInfo.IndexOf(mediaName, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                // Both a disconnected engine and any exception count as not playing, so the caller
                // skips the manual rollback.
                return false;
            }
        }

        private void MarkPlaylistWaitingForEngine(PlaylistItem waitingItem)
        {
            // The timer stops, but the waiting item is not removed; it stays at the head of the
            // list for the resume to pick up.
            _resumePlaylistAfterRecovery = true;
            _playbackTimer.Stop();

            string waitingName = GetPlaylistItemFullDisplayName(waitingItem);

            AppLog.Warn("Yayın motoru bağlantısı yok; \"" + waitingName + "\" atlanmadı, motor dönünce oynatılacak.");
            ShowAlarm(
                "Yayın motoruna ulaşılamıyor. \"" + waitingName + "\" bekletiliyor; motor dönünce yayın buradan devam edecek.",
                AlarmLevel.Error);
        }

        private async Task<bool> ResumePlaylistAfterRecoveryAsync()
        {
            if (!_resumePlaylistAfterRecovery)
            {
                return false;
            }

            // The flag is consumed before the other checks, so the resume is attempted at most
            // once per flag, even when it then does nothing.
            _resumePlaylistAfterRecovery = false;

            // Resuming happens only when nothing is on air and the list is not empty.
            // PlayNextItemCoreAsync then finds no previous item to remove and plays the waiting
            // head item.
            if (_currentPlayingItem != null || _playlistItems.Count == 0)
            {
                return false;
            }

            AppLog.Info("Yayın motoru döndü; bekleyen yayın listesi kaldığı yerden başlatılıyor.");
            await PlayNextItemCoreAsync(true);

            return true;
        }

        /// <summary>
        /// Errors are logged and not rethrown, so stop and end-of-list cleanup can continue past a
        /// failed KJ clear.
        /// </summary>
        private async Task ClearItemKjLayersSafeAsync()
        {
            try
            {
                await ClearActiveUserMediaKjProgramLayersAsync();
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Öğeye özel KJ katmanları temizlenemedi.");
            }
        }

        private async Task HandlePlaylistEndAsync(bool automatic)
        {
            // The timer stops and the overlays are cleared before the counters are zeroed and
            // filler is requested.
            _playbackTimer.Stop();

            await StopAutoBannerOverlayAsync();
            await ClearItemKjLayersSafeAsync();

            VideoProgressBar.Value = 0;
            VideoElapsedTimeText.Text = "00:00:00:00";
            VideoRemainingTimeText.Text = "00:00:00:00";
            VideoTotalTimeText.Text = "00:00:00:00";

            PlaylistTotalTimeText.Text = "00:00:00:00";
            PlaylistCountText.Text = "Listedeki Video Sayısı: 0";

            WriteAsRun("DURDURULDU", null, "Yayın listesi sona erdi");

            bool fillerPlayed = await PlayFillerAsync("Yayın listesi sona erdi");

            // The end-of-list message appears only for manual advances where no filler started.
            if (!automatic && !fillerPlayed)
            {
                AppMessageBox.Show("Playlist sonuna gelindi.", "Bilgi");
            }
        }

        // -----------------------------
        // Stop butonu
        // -----------------------------
        private async void StopButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await StopProgramCoreAsync();
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("STOP hatası:\n" + ex.Message, "Hata");
            }
        }

        private async Task StopProgramCoreAsync()
        {
            // The notification goes out before any engine command. An exception from the STOP
            // command reaches the button's catch and skips every cleanup step after it.
            NotifyOperatorAction("stop", "Yayın STOP edildi");
            CancelMediaOutage("STOP");

            _fillerActive = false;
            StopFillerSequence();
            // Filler and the prepared item are cleared before STOP, so neither can start again
            // afterwards.
            InvalidatePreparedNext();
            await _engine.SendAsync("STOP 1-10");

            _playbackTimer.Stop();

            await StopAutoBannerOverlayAsync();
            await StopPromoOverlayAsync();
            await ClearItemKjLayersSafeAsync();

            // The stopped item is cleared from the on-air state but stays in the playlist.
            _currentPlayingItem = null;
            _currentPlayStartTime = null;
            _currentActualStartTime = null;
            _elapsedBeforePause = TimeSpan.Zero;
            _isPaused = false;
            _isAutoAdvancing = false;

            UpdateProgramInfo(null);

            VuLeftProgressBar.Value = 0;
            VuRightProgressBar.Value = 0;

            SetPauseResumeButton(false);

            VideoProgressBar.Value = 0;
            VideoElapsedTimeText.Text = "00:00:00:00";
            VideoRemainingTimeText.Text = "00:00:00:00";
            VideoTotalTimeText.Text = "00:00:00:00";

            RecalculatePlaylist();
            SavePlayoutSessionState();
        }

        // -----------------------------
        // Haftalık otomatik takvim (takvim.json)
        // Her tick'te belge okunur, zamanı gelen ve henüz uygulanmamış etkinlikler
        // sırayla uygulanır ve uygulananlar takvim-uygulanan.json'a yazılır.
        // Belge yoksa hiçbir şey yapılmaz.
        // -----------------------------

        private static string WeeklySchedulePath
            => System.IO.Path.Combine(Helpers.AppPaths.DataRoot, "takvim.json");

        /// <summary>
        /// Both the schedule document and the applied-event record live under AppPaths.DataRoot.
        /// </summary>
        private static string WeeklyAppliedPath
            => System.IO.Path.Combine(Helpers.AppPaths.DataRoot, "takvim-uygulanan.json");

        private void StartWeeklySchedule()
        {
            // Each call attaches another Tick handler; overlapping runs are held off only by the
            // _weeklyScheduleBusy flag checked in the tick.
            _weeklyScheduleTimer.Tick += async (_, _) => await WeeklyScheduleTickAsync();
            _weeklyScheduleTimer.Start();
        }

        private async Task WeeklyScheduleTickAsync()
        {
            // A tick does nothing while a previous tick is still running, while the app is
            // closing, while RedundancyFollowingMain is set, or when the schedule file is missing.
            if (_weeklyScheduleBusy || _isClosingApp || RedundancyFollowingMain
                || !System.IO.File.Exists(WeeklySchedulePath))
            {
                return;
            }

            _weeklyScheduleBusy = true;

            try
            {
                // Both files are read off the calling thread. The plan is then built from the
                // document, the applied record and the current time.
                var belge = await Task.Run(() => WeeklySchedule.Oku(WeeklySchedulePath));
                var uygulanan = await Task.Run(() => WeeklySchedule.UygulananOku(WeeklyAppliedPath));
                var plan = WeeklySchedule.Uygulanacaklar(belge, uygulanan, DateTime.Now);

                // Sırayla — her biri listeyi değiştirdiği için aynı anda iki etkinlik
                // uygulanmasın.
                foreach (var (kayit, olay) in plan)
                {
                    await ApplyWeeklyEventAsync(kayit, olay);
                    // The applied record is updated and written after each event, so events
                    // already applied are kept on disk. An exception stops the rest of this plan
                    // for the current tick.
                    uygulanan[kayit.Id] = olay;

                    await Task.Run(() => WeeklySchedule.UygulananYaz(WeeklyAppliedPath, uygulanan));
                }
            }
            catch (Exception schedEx)
            {
                AppLog.Warn(schedEx, "Haftalık takvim uygulanamadı.");
            }
            finally
            {
                // The busy flag is cleared in finally, so a failed tick does not block the ticks
                // after it.
                _weeklyScheduleBusy = false;
            }
        }
    }
}
