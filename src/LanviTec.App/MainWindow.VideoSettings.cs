/*
 * Drives per-item program output: shortly before the current playlist item ends, it preloads the
 * next item into the background of layer 1-10. It then pushes each item's overlay, logo, mixer and
 * volume settings to the engine as text commands. It also gates the manual program volume controls
 * behind a double-click unlock that relocks on a timer, and it starts or stops the "ana"/"yedek"
 * redundancy link. Preloads are recorded in the _prepared* fields so that IsPreparedFor and
 * HasPreparedNextFor can later confirm the loaded clip still matches the playlist. Redundancy
 * settings are fingerprinted as a pipe-joined string, so only a real change restarts the link.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Lisanslama;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Media;
using LanviTec.App.Core.Playout;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;
using Microsoft.Win32;

namespace LanviTec.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// True only when the recorded preload was made for this exact item object, queued after this
    /// exact previous item, and still has the same play path (ordinal compare) and start frame. Any
    /// change that alters GetPlayPath or GetPlayStartFrame makes the preload stale.
    /// </summary>
    private bool IsPreparedFor(PlaylistItem item, PlaylistItem? previousItem) =>
        _preparedNextItem != null &&
        ReferenceEquals(_preparedNextItem, item) &&
        ReferenceEquals(_preparedAfterItem, previousItem) &&
        string.Equals(_preparedPlayPath, GetPlayPath(item), StringComparison.Ordinal) &&
        _preparedStartFrame == GetPlayStartFrame(item);

/// <summary>
/// Finds the item right after current and checks the preload against it. Returns false for a null
/// current, no preload, a current item not in the list, or a current item that is last.
/// </summary>
private bool HasPreparedNextFor(PlaylistItem? current)
    {
        if (current == null || _preparedNextItem == null)
        {
            return false;
        }

        var currentIndex = _playlistItems.IndexOf(current);
        if (currentIndex < 0 || currentIndex + 1 >= _playlistItems.Count)
        {
            return false;
        }

        return IsPreparedFor(_playlistItems[currentIndex + 1], current);
    }

    /// <summary>
    /// Takes the time left on the current item and preloads the next item only inside the final
    /// three seconds. For example, 2.4 s passes, while 3.5 s or 0 returns early. Being async void,
    /// it catches its own exceptions, and _preparingNext stops a second call from overlapping one
    /// still awaiting.
    /// </summary>
    private async void MaybePrepareNextItem(TimeSpan remaining)
    {
        // Nothing is preloaded while another preload, a transport action, an auto-advance, pause,
        // filler or app close is in progress.
        if (_preparingNext || _transportBusy || _isAutoAdvancing || _isPaused || _fillerActive || _isClosingApp)
        {
            return;
        }

        if (remaining.TotalSeconds > 3 || remaining <= TimeSpan.Zero)
        {
            return;
        }

        var current = _currentPlayingItem;
        if (current == null || !_engine.IsConnected)
        {
            return;
        }

        var index = _playlistItems.IndexOf(current);
        if (index < 0 || index + 1 >= _playlistItems.Count)
        {
            return;
        }

        var next = _playlistItems[index + 1];
        // Live sources are never loaded in the background.
        if (IsLiveSourceItem(next))
        {
            return;
        }

        // Sıradaki öğe bu öğenin bitişinden daha sonra başlayacaksa şimdiden hazırlanmaz.
        if (NextStartsLaterThan(next, remaining))
        {
            return;
        }

        // Skips resending LOADBG when the same preload is already in place.
        if (IsPreparedFor(next, current))
        {
            return;
        }

        // Set before the first await and cleared in finally, so every exit path releases the
        // guard.
        _preparingNext = true;
        try
        {
            if (CanCheckMediaPath(next) && !await IsPlaylistItemMediaAvailableAsync(next, 1500))
            {
                return; // bir sonraki dosyaya ulaşılamıyor
            }

            // The availability check awaited, so playback may have moved on meanwhile; preloading
            // for a stale current item would queue the wrong clip.
            if (!ReferenceEquals(current, _currentPlayingItem) || _transportBusy || _isAutoAdvancing)
            {
                return; // ondan önce başka bir şey değişti
            }

            var playPath = GetPlayPath(next);
            var startFrame = GetPlayStartFrame(next);
            // Example: start frame 250 gives "LOADBG 1-10 <quoted path> SEEK 250" followed by the
            // audio routing arguments. A start frame of 0 omits SEEK.
            var prepared = "LOADBG 1-10 " + Amcp.Quote(playPath) +
                           (startFrame > 0 ? $" SEEK {startFrame}" : "") +
                           AudioRouting.CommandArgs(next);
            var response = await _engine.SendAsync(prepared);
            if (!IsEngineSuccess(response))
            {
                AppLog.Warn("Sıradaki video önceden hazırlanamadı: " + playPath + " -> " + response.Trim());
                return;
            }

            // The command has already gone out, but the preload is recorded only if the same item
            // is still playing, so IsPreparedFor cannot match it against a different predecessor.
            if (!ReferenceEquals(current, _currentPlayingItem))
            {
                return; // bu arada sonraki öğeye geçildi
            }

            // These four fields together are exactly what IsPreparedFor compares.
            _preparedNextItem = next;
            _preparedAfterItem = current;
            _preparedPlayPath = playPath;
            _preparedStartFrame = startFrame;
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Sıradaki video önceden hazırlanırken hata.");
            // Drops any recorded preload so a half-finished attempt is not treated as ready.
            InvalidatePreparedNext();
        }
        finally
        {
            _preparingNext = false;
        }
    }

    /// <summary>
    /// Sends the item's layout and colour settings to layer 1-10. Every number is formatted with
    /// the invariant culture to three decimals, so the engine always receives a dot as the decimal
    /// separator whatever the machine's locale.
    /// </summary>
    private async Task ApplyMainVideoMixerSettingsAsync(PlaylistItem item)
    {
        if (!_engine.IsConnected || item == null)
        {
            return;
        }

        var channelLayer = "1-10";

        // A VideoOpacity of zero or below means full opacity. A positive VideoAlpha (0–255)
        // overrides it; for example, 128 gives 0.502. The result is clamped to 0–1.
        var opacity = item.VideoOpacity <= 0 ? 1.0 : item.VideoOpacity;
        if (item.VideoAlpha > 0)
        {
            opacity = item.VideoAlpha / 255.0;
        }
        opacity = Math.Max(0, Math.Min(1.0, opacity));

        // A zoom of zero or below is treated as 1, so unset items keep their natural size.
        var zoom = item.VideoZoom <= 0 ? 1.0 : item.VideoZoom;
        var zoomX = item.VideoZoomX <= 0 ? 1.0 : item.VideoZoomX;
        var zoomY = item.VideoZoomY <= 0 ? 1.0 : item.VideoZoomY;

        // Because the anchor is set to the centre (0.5 0.5), the fill position is the centre plus
        // pan. Example: pan X 0.1, pan Y 0, zoom 2, zoomX 1 and zoomY 1 give FILL 0.600 0.500
        // 2.000 2.000.
        var fillX = 0.5 + item.VideoPanX;
        var fillY = 0.5 + item.VideoPanY;
        var fillW = zoom * zoomX;
        var fillH = zoom * zoomY;

        // ANCHOR is sent before FILL so the fill coordinates are read relative to the centre.
        await _engine.SendAsync("MIXER " + channelLayer + " ANCHOR 0.5 0.5");
        await _engine.SendAsync("MIXER " + channelLayer + " OPACITY " + opacity.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));

        await _engine.SendAsync($"MIXER {channelLayer} FILL {fillX.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} {fillY.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} {fillW.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} {fillH.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}");
        await _engine.SendAsync("MIXER " + channelLayer + " ROTATION " + item.VideoRotation.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));

        await _engine.SendAsync($"MIXER {channelLayer} CROP {item.VideoCropX1.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} {item.VideoCropY1.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} {item.VideoCropX2.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} {item.VideoCropY2.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}");

        // Each colour value is truncated to an int before PercentToEngineColorValue converts it
        // for the engine.
        await _engine.SendAsync($"MIXER {channelLayer} BRIGHTNESS " + PercentToEngineColorValue((int)item.VideoRed).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
        await _engine.SendAsync($"MIXER {channelLayer} CONTRAST " + PercentToEngineColorValue((int)item.VideoGreen).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
        await _engine.SendAsync($"MIXER {channelLayer} SATURATION " + PercentToEngineColorValue((int)item.VideoSaturation).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
        await _engine.SendAsync($"MIXER {channelLayer} LEVELS 0 1 " + PercentToEngineColorValue((int)item.VideoBlue).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " 0 1");

        await SendColorGradeCommandsAsync(channelLayer, ColorExtras.From(item));
    }

    /// <summary>
    /// Applies everything an item carries, in a fixed order. User KJ layers are cleared and general
    /// on-air items restored before this item's overlays go up. Fixed KJ layers are reset to global
    /// settings before this item's overrides, because reversing those two steps would let the reset
    /// wipe the overrides. The main mixer and volume come last.
    /// </summary>
    private async Task ApplyVideoSpecialSettingsAsync(PlaylistItem item)
    {
        if (!_engine.IsConnected)
        {
            return;
        }

        await ClearActiveUserMediaKjProgramLayersAsync();
        await RestoreGeneralOnAirUserKjItemsToProgramAsync();
        await ApplyVideoLiveLogoSettingAsync(item);
        await ApplyVideoNewsTickerSettingAsync(item);
        await ApplyVideoLogoModeSettingAsync(item);
        await ResetActiveFixedKjLayersToGlobalSettingsAsync();
        await ApplyFixedMediaKjMixerOverridesAsync(item);
        await ApplyUserMediaKjItemsToProgramAsync(item);
        await ApplyMainVideoMixerSettingsAsync(item);
        await ApplyVideoVolumeSettingAsync(item);
    }

    /// <summary>
    /// Uses the first KJ item whose Type is "live_logo" and does nothing if there is none. It is
    /// sent or stopped only when its on-air state actually differs from the item's wish. The flag
    /// and top button are set in both branches, then the list is refreshed and persisted.
    /// </summary>
    private async Task ApplyVideoLiveLogoSettingAsync(PlaylistItem item)
    {
        var liveLogo = _kjItems.FirstOrDefault(x => x.Type == "live_logo");
        if (liveLogo == null)
        {
            return;
        }

        if (item.VideoLiveLogoEnabled)
        {
            if (!liveLogo.IsOnAir)
            {
                await SendKjItemToProgramWithSavedSettingsAsync(liveLogo);
                liveLogo.IsOnAir = true;
            }
            _liveLogoEnabled = true;
            SetTopButtonState(LiveLogoButton, true);
        }
        else
        {
            if (liveLogo.IsOnAir)
            {
                await _engine.SendAsync("STOP 1-" + liveLogo.Layer);
                liveLogo.IsOnAir = false;
            }
            _liveLogoEnabled = false;
            SetTopButtonState(LiveLogoButton, false);
        }

        KjItemsListBox.Items.Refresh();
        await SaveKjItemsAsync();
    }

    /// <summary>
    /// Same pattern as the live logo, for the first "news_ticker" KJ item.
    /// </summary>
    private async Task ApplyVideoNewsTickerSettingAsync(PlaylistItem item)
    {
        var newsTicker = _kjItems.FirstOrDefault(x => x.Type == "news_ticker");
        if (newsTicker == null)
        {
            return;
        }

        if (item.VideoNewsTickerEnabled)
        {
            if (!newsTicker.IsOnAir)
            {
                await SendKjItemToProgramWithSavedSettingsAsync(newsTicker);
                newsTicker.IsOnAir = true;
            }
            _newsTickerEnabled = true;
            SetTopButtonState(NewsTickerButton, true);
        }
        else
        {
            if (newsTicker.IsOnAir)
            {
                await StopNewsTickerLayerAsync(newsTicker, 1);
                newsTicker.IsOnAir = false;
            }
            _newsTickerEnabled = false;
            SetTopButtonState(NewsTickerButton, false);
        }

        KjItemsListBox.Items.Refresh();
        await SaveKjItemsAsync();
    }

    private async Task ApplyVideoLogoModeSettingAsync(PlaylistItem item)
    {
        // Normalises the mode, so " Reklam " becomes "reklam". An empty mode means "auto".
        var mode = string.IsNullOrWhiteSpace(item.VideoLogoMode)
            ? "auto"
            : item.VideoLogoMode.Trim().ToLowerInvariant();

        if (mode == "auto")
        {
            await UpdateAutoLogoForPlaylistItemAsync(item);
            return;
        }

        if (mode == "none")
        {
            await FadeOutAndStopLogoAsync();
            return;
        }

        if (mode == "normal")
        {
            await ForceProgramLogoAsync("normal");
            return;
        }

        if (mode == "ad" || mode == "reklam")
        {
            await ForceProgramLogoAsync("reklam");
            return;
        }

        // Unrecognised modes fall back to the same automatic logo choice as "auto".
        await UpdateAutoLogoForPlaylistItemAsync(item);
    }

    /// <summary>
    /// Maps "normal" to the normal logo path, and "reklam" or "ad" to the ReklamLogoPath setting.
    /// Any other type leaves the path null, so the logo fades out, as it also does when the file
    /// does not exist.
    /// </summary>
    private async Task ForceProgramLogoAsync(string logoType)
    {
        string? logoPath = null;

        logoType = string.IsNullOrWhiteSpace(logoType) ? "normal" : logoType.Trim().ToLowerInvariant();
        if (logoType == "normal") logoPath = _appSettings.Logos.NormalLogoPath;
        else if (logoType == "reklam" || logoType == "ad") logoPath = _appSettings.Logos.ReklamLogoPath;

        if (string.IsNullOrWhiteSpace(logoPath) || !File.Exists(logoPath))
        {
            await FadeOutAndStopLogoAsync();
            return;
        }

        // When the same type and path (case-insensitive) is already showing, only the KJ state is
        // synced and no fade is replayed.
        if (_currentAutoLogoType == logoType && string.Equals(_currentAutoLogoPath, logoPath, StringComparison.OrdinalIgnoreCase))
        {
            SyncAutoLogoKjState(logoType);
            return;
        }

        await ChangeLogoWithFadeAsync(logoPath);
        // The current type and path are stored only after the fade completes, so the early-return
        // check above reflects what is actually on air.
        _currentAutoLogoType = logoType;
        _currentAutoLogoPath = logoPath;
        SyncAutoLogoKjState(logoType);
    }

    private async Task ApplyVideoVolumeSettingAsync(PlaylistItem item)
    {
        // A saved volume of zero or below is read as 1.0 (100 %), and anything above 2 is capped
        // at 2.0. For example, 0 shows 100 on the slider and 1.5 shows 150.
        var saved = item.VideoVolume;
        if (saved <= 0) saved = 1.0;
        if (saved > 2) saved = 2.0;

        _programVolume = saved;
        _programMuted = saved <= 0;

        // Raised around the slider assignment so ProgramVolumeSlider_ValueChanged returns early
        // instead of sending its own volume command.
        _isProgramVolumeInitializing = true;
        ProgramVolumeSlider.Value = saved * 100.0;
        ProgramVolumeText.Text = ((int)(saved * 100.0)).ToString();
        ProgramMuteButton.Content = saved <= 0 ? "\uE74F" : "\uE767";
        _isProgramVolumeInitializing = false;

        // The loudness gain is updated first so that SetProgramVolumeAsync multiplies by this
        // item's gain.
        UpdateLoudnessGainForItem(item);
        await SetProgramVolumeAsync(saved);
    }

    /// <summary>
    /// Stops the relock timer and disables the slider and mute button. Every control is
    /// null-checked, so it works even if a control reference is null.
    /// </summary>
    private void LockProgramVolumePanel()
    {
        _isProgramVolumeUnlocked = false;
        _programVolumeLockTimer.Stop();

        // The panel is kept visible — only the active controls are disabled and dimmed.
        if (ProgramVolumeLockPanel != null)
        {
            ProgramVolumeLockPanel.Opacity = 0.38;
            ProgramVolumeLockPanel.BorderBrush = new SolidColorBrush(Color.FromRgb(34, 34, 34));
            ProgramVolumeLockPanel.ToolTip = "Ses ayarını değiştirmek için çift tıklayın";
        }
        if (ProgramVolumeSlider != null)
        {
            ProgramVolumeSlider.IsEnabled = false;
        }
        if (ProgramMuteButton != null)
        {
            ProgramMuteButton.IsEnabled = false;
        }
        if (ProgramVolumeText != null)
        {
            ProgramVolumeText.Foreground = new SolidColorBrush(Color.FromRgb(100, 100, 100));
        }
    }

    private void UnlockProgramVolumePanel()
    {
        _isProgramVolumeUnlocked = true;

        if (ProgramVolumeLockPanel != null)
        {
            ProgramVolumeLockPanel.Opacity = 1.0;
            ProgramVolumeLockPanel.BorderBrush = new SolidColorBrush(Color.FromRgb(216, 149, 73));
            ProgramVolumeLockPanel.ToolTip = "Ses ayarı aktif. 10 saniye işlem yapılmazsa tekrar kilitlenir.";
        }
        if (ProgramVolumeSlider != null)
        {
            ProgramVolumeSlider.IsEnabled = true;
        }
        if (ProgramMuteButton != null)
        {
            ProgramMuteButton.IsEnabled = true;
        }
        if (ProgramVolumeText != null)
        {
            ProgramVolumeText.Foreground = new SolidColorBrush(Color.FromRgb(216, 149, 73));
        }

        // Starts the inactivity countdown that ProgramVolumeLockTimer_Tick ends by relocking.
        RestartProgramVolumeLockTimer();
    }

    /// <summary>
    /// Stopping and then starting the timer resets its countdown. This does nothing while the panel
    /// is locked, so stray input cannot start a timer.
    /// </summary>
    private void RestartProgramVolumeLockTimer()
    {
        if (!_isProgramVolumeUnlocked)
        {
            return;
        }

        _programVolumeLockTimer.Stop();
        _programVolumeLockTimer.Start();
    }

    private void ProgramVolumeLockTimer_Tick(object? sender, EventArgs e)
    {
        LockProgramVolumePanel();
    }

    /// <summary>
    /// While the panel is locked, only a double-click (ClickCount 2 or more) unlocks it. The click
    /// is marked handled so it does not also reach the controls underneath. While unlocked, any
    /// press just extends the countdown.
    /// </summary>
    private void ProgramVolumeLockPanel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_isProgramVolumeUnlocked)
        {
            if (e.ClickCount >= 2)
            {
                UnlockProgramVolumePanel();
                e.Handled = true;
            }
            return;
        }

        RestartProgramVolumeLockTimer();
    }

    /// <summary>
    /// Dragging with the left button, for example on the slider, counts as activity.
    /// </summary>
    private void ProgramVolumeLockPanel_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_isProgramVolumeUnlocked && e.LeftButton == MouseButtonState.Pressed)
        {
            RestartProgramVolumeLockTimer();
        }
    }

    private void ProgramVolumeLockPanel_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        RestartProgramVolumeLockTimer();
    }

    private void ProgramVolumeControl_Interaction(object sender, MouseButtonEventArgs e)
    {
        RestartProgramVolumeLockTimer();
    }

    private void ProgramVolumeControl_InteractionKey(object sender, KeyEventArgs e)
    {
        RestartProgramVolumeLockTimer();
    }

    /// <summary>
    /// Toggles mute. Setting the slider here also raises ProgramVolumeSlider_ValueChanged, which
    /// sends the same volume again.
    /// </summary>
    private async void ProgramMuteButton_Click(object sender, RoutedEventArgs e)
    {
        // A click on the locked panel does not mute.
        if (!_isProgramVolumeUnlocked)
        {
            return;
        }
        RestartProgramVolumeLockTimer();

        try
        {
            if (!_programMuted)
            {
                // If the current volume is already 0, 1.0 is remembered, so unmuting never
                // restores silence.
                _programVolumeBeforeMute = _programVolume <= 0 ? 1.0 : _programVolume;
                _programMuted = true;
                _programVolume = 0;
                ProgramMuteButton.Content = "\uE74F";
                ProgramVolumeSlider.Value = 0;
                ProgramVolumeText.Text = "0";
                await SetProgramVolumeAsync(0);
            }
            else
            {
                _programMuted = false;
                _programVolume = _programVolumeBeforeMute;
                ProgramMuteButton.Content = "\uE767";
                ProgramVolumeSlider.Value = _programVolume * 100.0;
                ProgramVolumeText.Text = ((int)(_programVolume * 100.0)).ToString();
                await SetProgramVolumeAsync(_programVolume);
            }
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("Ses aç/kapat hatası:\n" + ex.Message, "Hata");
        }
    }

    /// <summary>
    /// Slider values are percentages, so 75 becomes 0.75. Any positive value also becomes the
    /// volume restored after the next unmute.
    /// </summary>
    private async void ProgramVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isProgramVolumeInitializing)
        {
            return;
        }

        // Ignores changes raised before the window has finished loading.
        if (!IsLoaded)
        {
            return;
        }

        // If the panel is locked, the volume is not changed manually.
        if (!_isProgramVolumeUnlocked)
        {
            return;
        }

        RestartProgramVolumeLockTimer();

        try
        {
            var volume = ProgramVolumeSlider.Value / 100.0;
            _programVolume = volume;
            ProgramVolumeText.Text = ((int)ProgramVolumeSlider.Value).ToString();

            if (volume <= 0)
            {
                _programMuted = true;
                ProgramMuteButton.Content = "\uE74F";
            }
            else
            {
                _programMuted = false;
                ProgramMuteButton.Content = "\uE767";
                _programVolumeBeforeMute = volume;
            }

            await SetProgramVolumeAsync(volume);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clamps the requested volume to 0–2, multiplies it by the loudness gain, and clamps the
    /// product to 0–4. Example: volume 1.5 with gain 2 sends 3.000, and with gain 3 it sends 4.000.
    /// </summary>
    private async Task SetProgramVolumeAsync(double volume)
    {
        if (!_engine.IsConnected)
        {
            return;
        }

        if (volume < 0) volume = 0;
        if (volume > 2) volume = 2;

        var gain = Math.Clamp(volume * _loudnessGain, 0, 4.0);
        var gainText = gain.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);

        await _engine.SendAsync("MIXER 1-10 VOLUME " + gainText);
    }

    // =====================================================================
    //  ANA / YEDEK (REDUNDANCY)
    // =====================================================================

    bool RedundancyFollowingMain => _redRole == "yedek" && _redFollowing;

    /// <summary>
    /// Falls back to default settings when the app settings or their Redundancy section is null.
    /// </summary>
    RedundancySettings RedundancyConfig => _appSettings?.Redundancy ?? new RedundancySettings();

    /// <summary>
    /// Always tears down the previous session first, so repeated calls never leave an old listener
    /// or client running.
    /// </summary>
    void StartRedundancy()
    {
        StopRedundancy();

        var cfg = RedundancyConfig;
        // Any role other than "ana" or "yedek" becomes "bagimsiz".
        var role = cfg.Role == "ana" || cfg.Role == "yedek" ? cfg.Role : "bagimsiz";
        // A free backup license can only run the backup role.
        if (Lisans.YedekLisans && role != "yedek")
        {
            ShowAlarm("Bu bilgisayarın lisansı ücretsiz YEDEK yerinde: yalnız yedek rolünde çalışır. Ana role almak için önce ana bilgisayarın lisansı bırakılmalı (Ayarlar › Lisans).", AlarmLevel.Warning);
            role = "yedek";
        }
        _redRole = role;
        // Records the requested configuration, not the effective role, before the "bagimsiz" early
        // return. This lets ApplyRedundancyAfterSettingsAsync compare later saves against it.
        _redAppliedConfig = $"{cfg.Role}|{cfg.MainAddress}|{cfg.Port}|{cfg.PairingKey}|{cfg.TakeoverSeconds}|{cfg.MaxDriftSeconds}|{cfg.MirrorOverlays}";
        if (role == "bagimsiz")
        {
            return;
        }

        if (!Redundancy.KeyUsable(cfg.PairingKey))
        {
            ShowAlarm("Ana / yedek: eşleme anahtarı tanımlı değil (Ayarlar › Ana / Yedek). Eşleme çalışmıyor.", AlarmLevel.Warning);
            return;
        }

        // StartRedundancy runs again on every restart, so the Tick handler is attached only once;
        // otherwise handlers would stack. The async lambda logs its own errors because nothing
        // awaits it.
        if (!_redTimerHooked)
        {
            _redTimer.Tick += async (_, _) => { try { await RedundancyTickAsync(); } catch (Exception ex) { AppLog.Warn(ex, "Ana / yedek: zamanlayıcı hatası."); } };
            _redTimerHooked = true;
        }
        // A fresh token for each session; StopRedundancy cancels it to end the server or client
        // loop.
        _redCts = new CancellationTokenSource();
        _redSentListVersion = -1;
        _redTimer.Start();

        if (role == "ana")
        {
            // Runs in the background, so StartRedundancy returns without waiting for connections.
            _ = RunMainServerAsync(cfg, _redCts.Token);
        }
        else if (string.IsNullOrWhiteSpace(cfg.MainAddress))
        {
            // A "yedek" machine with no main address gets only a warning; the timer still runs but
            // no client starts.
            ShowAlarm("Ana / yedek: ana bilgisayarın adresi girilmemiş (Ayarlar › Ana / Yedek).", AlarmLevel.Warning);
        }
        else
        {
            _ = RunBackupClientAsync(cfg, _redCts.Token);
        }

        AppLog.Info($"Ana / yedek: rol {role}, port {cfg.Port}{(role == "yedek" ? ", ana " + cfg.MainAddress : "")}.");
    }

    /// <summary>
    /// Restarts the link only when the redundancy fingerprint differs from the one last applied.
    /// </summary>
    async Task ApplyRedundancyAfterSettingsAsync()
    {
        var cfg = RedundancyConfig;
        var next = $"{cfg.Role}|{cfg.MainAddress}|{cfg.Port}|{cfg.PairingKey}|{cfg.TakeoverSeconds}|{cfg.MaxDriftSeconds}|{cfg.MirrorOverlays}";
        if (next == _redAppliedConfig)
        {
            return; // unrelated settings save
        }

        // Only a role change moves the license seat.
        var roleChanged = !_redAppliedConfig.StartsWith(cfg.Role + "|", StringComparison.Ordinal);
        _redAppliedConfig = next;
        // The license refresh is attempted only when currently licensed, and its failure is logged
        // without blocking the restart.
        if (roleChanged && Lisans.Durum == Selvabex.Lisanslama.LisansDurumu.Lisansli)
        {
            try { await Lisans.YenileAsync(true); }
            catch (Exception ex) { AppLog.Warn(ex, "Ana / yedek: lisans yeri güncellenemedi."); }
        }

        StartRedundancy(); // cheap to just rebuild the connection with the new config
    }

    /// <summary>
    /// Each close sits in its own try/catch, so one failing socket does not stop the rest of the
    /// teardown. The peer list is locked while it is closed and cleared.
    /// </summary>
    void StopRedundancy()
    {
        try { _redCts?.Cancel(); } catch { }
        _redCts = null;
        _redTimer.Stop();
        try { _redListener?.Stop(); } catch { }
        _redListener = null;
        lock (_redPeers)
        {
            foreach (var peer in _redPeers)
            {
                try { peer.Client.Close(); } catch { }
            }
            _redPeers.Clear();
        }
        try { _redClient?.Close(); } catch { }
        _redClient = null;
        _redConnected = _redFollowing = false;
    }

    async Task RunMainServerAsync(RedundancySettings cfg, CancellationToken ct)
    {
        try
        {
            // Listens on all interfaces, with the port clamped into 1024–65535; for example, 80
            // becomes 1024 and 70000 becomes 65535. The alarm below reports the configured port,
            // not the clamped one.
            _redListener = new TcpListener(IPAddress.Any, Math.Clamp(cfg.Port, 1024, 65535));
            _redListener.Start();
        }
        catch (Exception ex)
        {
            ShowAlarm($"Ana / yedek: {cfg.Port} numaralı port açılamadı: {ex.Message}", AlarmLevel.Error);
            return;
        }

        while (!ct.IsCancellationRequested)
        {
            TcpClient c;
            // Cancellation or any accept error, such as the listener being stopped, ends the loop.
            try { c = await _redListener.AcceptTcpClientAsync(ct); }
            catch { break; }
            // Each connected backup is served concurrently and is not awaited.
            _ = ServeBackupAsync(c, cfg.PairingKey, ct);
        }
    }

    /// <summary>
    /// Snapshot of the playback state. The index is -1 when nothing plays or the item is not in the
    /// list. The playlist version is read with Interlocked.Read, so the 64-bit value is read
    /// atomically.
    /// </summary>
    RedundancyStatus CurrentRedundancyStatus()
    {
        var current = _currentPlayingItem;
        var index = current == null ? -1 : _playlistItems.IndexOf(current);
        return new RedundancyStatus(
            Interlocked.Read(ref _playlistVersion),
            index,
            current?.FilePath,
            current?.TrimStartSeconds ?? 0,
            current == null ? 0 : GetCurrentElapsed().TotalSeconds,
            _isPaused,
            _fillerActive,
            _liveLogoEnabled,
            _newsTickerEnabled);
    }

    /// <summary>
    /// Builds the playlist message for a given version, with each item passed through
    /// ClonePlaylistItem before JSON serialization.
    /// </summary>
    string RedundancyListMessage(long version) => new JsonObject
    {
        ["t"] = "liste",
        ["surum"] = version,
        ["ogeler"] = JsonSerializer.SerializeToNode(_playlistItems.Select(ClonePlaylistItem).ToList())
    }.ToJsonString();
}
