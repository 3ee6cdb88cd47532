/*
 * Moves the window's settings object to and from its controls and runs the manual update check.
 * LoadSettingsToUi fills the controls from _settings, replacing null sub-sections with new default
 * objects, then shows the installed release notes and any pending update. ReadSettingsFromUi
 * writes the controls back, clamping numbers, and puts several normalized values back into their
 * text boxes. RefreshPendingUpdateStatus and CheckUpdatesNowButton_Click each build a new
 * UpdateService into the shared _updateService field. The check stores its outcome in
 * _lastUpdateCheckResult, saves update choices at once through PersistSettingsAsync, and may
 * continue into DownloadFoundUpdateAsync.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using LanviTec.App.Models;
namespace LanviTec.App;

public partial class GlobalSettingsWindow : Window
{
    /// <summary>
    /// Sub-sections that may be null (NdiOutput, UiCustomization, WebServer, MediaLibrary, Updates)
    /// are created on _settings itself here, so they stay non-null for ReadSettingsFromUi and for
    /// the update handlers.
    /// </summary>
    private void LoadSettingsToUi()
    {
        // Only the last entry of MediaRootFolders is shown. With a null or empty list, the single
        // MediaRootFolder is used instead, or an empty string.
        if (_settings.MediaRootFolders != null && _settings.MediaRootFolders.Count > 0)
            MediaFolderTextBox.Text = _settings.MediaRootFolders.Last();
        else
            MediaFolderTextBox.Text = _settings.MediaRootFolder ?? "";

        LoadOutputCardSettingsToUi();
        // The fallback chain is the stored mode, then the engine template's mode, then
        // "1080p5000". The result is kept in _loadedChannelVideoMode so that ReadSettingsFromUi
        // can tell whether the user changed it.
        _loadedChannelVideoMode = _settings.External.ChannelVideoMode ?? Services.EngineServerService.GetTemplateVideoMode() ?? "1080p5000";
        SetComboBoxText(ExternalFormatComboBox, _loadedChannelVideoMode);
        _settings.NdiOutput ??= new NdiOutputSettings();
        // A blank stored name shows the same default name that ReadSettingsFromUi writes back when
        // the box is left blank.
        NdiOutputNameTextBox.Text = string.IsNullOrWhiteSpace(_settings.NdiOutput.Name) ? "selvabexTV Onair" : _settings.NdiOutput.Name;
        NdiAllowFieldsCheckBox.IsChecked = _settings.NdiOutput.AllowFields;
        NdiVirtualCameraCheckBox.IsChecked = _settings.NdiOutput.VirtualCameraEnabled;

        // The stored index is passed in so that LoadFullscreenMonitors can preselect that monitor.
        LoadFullscreenMonitors(_settings.Fullscreen.MonitorIndex);

        SetComboBoxText(RtukCodecComboBox, _settings.RtukRecord.Codec);
        SetComboBoxText(RtukResolutionComboBox, _settings.RtukRecord.Resolution);
        RtukBitrateTextBox.Text = _settings.RtukRecord.BitrateKbps.ToString();
        RtukSegmentTextBox.Text = _settings.RtukRecord.SegmentMinutes.ToString();
        RtukFileNameTextBox.Text = _settings.RtukRecord.FileNamePrefix;
        RtukFolderTextBox.Text = _settings.RtukRecord.OutputFolder ?? "";
        RtukAlwaysOnCheckBox.IsChecked = _settings.RtukRecord.AlwaysOn;
        RtukDateSubfoldersCheckBox.IsChecked = _settings.RtukRecord.DateSubfolders;
        RtukRetentionCheckBox.IsChecked = _settings.RtukRecord.RetentionEnabled;
        RtukRetentionDaysTextBox.Text = _settings.RtukRecord.RetentionDays.ToString();
        RtukMinFreeGbTextBox.Text = _settings.RtukRecord.MinFreeGb.ToString();

        SetComboBoxText(StreamCodecComboBox, _settings.Stream.Codec);
        SetComboBoxText(StreamResolutionComboBox, _settings.Stream.Resolution);
        StreamBitrateTextBox.Text = _settings.Stream.BitrateKbps.ToString();
        RtmpUrlTextBox.Text = _settings.Stream.RtmpUrl ?? "";
        StreamKeyPasswordBox.Password = _settings.Stream.StreamKey ?? "";
        StreamWatchdogCheckBox.IsChecked = _settings.Stream.WatchdogEnabled;
        StreamCheckUrlTextBox.Text = _settings.Stream.CheckUrl ?? "";
        StreamRestartDelayTextBox.Text = _settings.Stream.RestartDelaySeconds.ToString();
        StreamCheckIntervalTextBox.Text = _settings.Stream.CheckIntervalSeconds.ToString();

        LiveLogoPathTextBox.Text = _settings.LiveLogo.LogoPath ?? "";
        // The stored template id is passed in for preselection. ReadSettingsFromUi stores null
        // when the one built-in id it checks is chosen.
        LoadNewsTickerTemplates(_settings.NewsTicker.KjTemplateId);
        ShowBackupStatus();
        NormalLogoPathTextBox.Text = _settings.Logos.NormalLogoPath ?? "";
        ReklamLogoPathTextBox.Text = _settings.Logos.ReklamLogoPath ?? "";
        LogoLayerTextBox.Text = _settings.Logos.Layer.ToString();
        LogoFadeFramesTextBox.Text = _settings.Logos.FadeFrames.ToString();

        _settings.UiCustomization ??= new UiCustomizationSettings();
        UiShowMillisecondsCheckBox.IsChecked = _settings.UiCustomization.ShowMilliseconds;
        // Stored values are clamped into the slider ranges before display, so a stored
        // MainFontScale of 1.6 shows as 1.4. The percentage label truncates through the int cast
        // rather than rounding.
        UiMainFontScaleSlider.Value = ClampDouble(_settings.UiCustomization.MainFontScale, 0.8, 1.4);
        UiMainFontScaleText.Text = $"{(int)(UiMainFontScaleSlider.Value * 100)}%";
        UiMediaCardScaleSlider.Value = ClampDouble(_settings.UiCustomization.MediaCardScale, 0.8, 1.35);
        UiMediaCardScaleText.Text = $"{(int)(UiMediaCardScaleSlider.Value * 100)}%";
        UiPlaylistRowHeightSlider.Value = ClampDouble(_settings.UiCustomization.PlaylistRowHeight, 36, 72);
        UiPlaylistRowHeightText.Text = ((int)UiPlaylistRowHeightSlider.Value).ToString();
        UiCompactModeCheckBox.IsChecked = _settings.UiCustomization.CompactMode;
        // The delay shown is held to 0–500 ms, the same range ReadSettingsFromUi enforces.
        UiMonitorAudioDelayTextBox.Text = Math.Clamp(_settings.UiCustomization.MonitorAudioDelayMs, 0, 500).ToString();

        _settings.WebServer ??= new WebServerSettings();
        WebServerEnabledCheckBox.IsChecked = _settings.WebServer.Enabled;
        WebServerOnlyLocalCheckBox.IsChecked = _settings.WebServer.OnlyThisComputer;
        WebServerPortTextBox.Text = _settings.WebServer.Port.ToString();

        _settings.MediaLibrary ??= new MediaLibrarySettings();
        MediaAutoScanCheckBox.IsChecked = _settings.MediaLibrary.AutoScanEnabled;
        // When NormalizeTime returns null, for example for a missing or unparseable time, "03:30"
        // is shown.
        MediaAutoScanTimeTextBox.Text = Core.Media.MediaScanSchedule.NormalizeTime(_settings.MediaLibrary.AutoScanTime) ?? "03:30";
        MediaAutoScanLastText.Text = _settings.MediaLibrary.LastAutoScanLocal is { } lastScan
            ? $"Son otomatik tarama: {lastScan:dd.MM.yyyy HH:mm}  {_settings.MediaLibrary.LastAutoScanSummary}"
            : "Henüz otomatik tarama yapılmadı.";
        MediaAutoScanLastText.ToolTip = MediaAutoScanLastText.Text;

        _settings.Updates ??= new UpdateSettings();
        AutoCheckUpdatesCheckBox.IsChecked = _settings.Updates.AutoCheckEnabled;
        AutoDownloadUpdatesCheckBox.IsChecked = _settings.Updates.AutoDownloadEnabled;
        ShowInstalledReleaseNotes();
        CurrentVersionText.Text = typeof(GlobalSettingsWindow).Assembly.GetName().Version?.ToString(3) ?? "-";
        // The check time is stored in UTC and converted to local time only for display.
        LastUpdateCheckText.Text = _settings.Updates.LastCheckUtc.HasValue
            ? _settings.Updates.LastCheckUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
            : "Henüz kontrol edilmedi";

        // Both action buttons start hidden. RefreshPendingUpdateStatus may show the install button
        // right after this. The download button appears only after a check finds a newer version.
        UpdateDownloadProgressBar.Visibility = Visibility.Collapsed;
        DownloadUpdateButton.Visibility = Visibility.Collapsed;
        InstallPendingUpdateButton.Visibility = Visibility.Collapsed;
        // This runs after ShowInstalledReleaseNotes, so a downloaded-but-uninstalled update's
        // notes replace the installed notes in the same panel.
        RefreshPendingUpdateStatus();

        LoadLogoPreview();
        LoadPlayoutSafetySettingsToUi();
        LoadLoudnessMulticorderAndExtraTargetsToUi();
    }

    private void ReadSettingsFromUi()
    {
        SyncMediaRootFoldersToSettings();
        ReadOutputCardSettingsFromUi();
        // A video mode is written only if one was already stored or the user picked a different
        // one. A null stored mode left unchanged therefore stays null, and the template fallback
        // keeps applying. ChannelVideoModeChanged is assigned only inside this branch. Example:
        // stored null, loaded "1080p5000", user keeps it, so nothing is written; picking another
        // mode stores it and sets the flag true.
        var chosenVideoMode = GetComboBoxText(ExternalFormatComboBox, _loadedChannelVideoMode);
        if (_settings.External.ChannelVideoMode != null
            || !string.Equals(chosenVideoMode, _loadedChannelVideoMode, StringComparison.OrdinalIgnoreCase))
        {
            ChannelVideoModeChanged = !string.Equals(chosenVideoMode, _loadedChannelVideoMode, StringComparison.OrdinalIgnoreCase);
            _settings.External.ChannelVideoMode = chosenVideoMode;
        }
        _settings.NdiOutput ??= new NdiOutputSettings();
        _settings.NdiOutput.Name = string.IsNullOrWhiteSpace(NdiOutputNameTextBox.Text) ? "selvabexTV Onair" : NdiOutputNameTextBox.Text.Trim();
        _settings.NdiOutput.AllowFields = NdiAllowFieldsCheckBox.IsChecked == true;
        _settings.NdiOutput.VirtualCameraEnabled = NdiVirtualCameraCheckBox.IsChecked == true;

        // The selected monitor's Number is used. With nothing selected, the stored index is kept
        // but raised to at least 1.
        _settings.Fullscreen.MonitorIndex = (FullscreenMonitorComboBox.SelectedItem as Core.Devices.MonitorDescription)?.Number
                                           ?? Math.Max(1, _settings.Fullscreen.MonitorIndex);

        _settings.RtukRecord.Codec = GetComboBoxText(RtukCodecComboBox, "auto");
        _settings.RtukRecord.Resolution = GetComboBoxText(RtukResolutionComboBox, "1920x1080");
        _settings.RtukRecord.BitrateKbps = ToInt(RtukBitrateTextBox.Text, 4000);
        // Segment length is clamped to 1–1440 minutes, so an entry of 2000 is stored as 1440.
        _settings.RtukRecord.SegmentMinutes = Math.Clamp(ToInt(RtukSegmentTextBox.Text, 60), 1, 1440);
        _settings.RtukRecord.FileNamePrefix = RtukFileNameTextBox.Text;
        _settings.RtukRecord.OutputFolder = RtukFolderTextBox.Text;
        _settings.RtukRecord.AlwaysOn = RtukAlwaysOnCheckBox.IsChecked == true;
        _settings.RtukRecord.DateSubfolders = RtukDateSubfoldersCheckBox.IsChecked == true;
        _settings.RtukRecord.RetentionEnabled = RtukRetentionCheckBox.IsChecked == true;
        // Retention is held to 7–3650 days, so typing 3 stores 7. Free space is held to 0–100000
        // GB.
        _settings.RtukRecord.RetentionDays = Math.Clamp(ToInt(RtukRetentionDaysTextBox.Text, 365), 7, 3650);
        _settings.RtukRecord.MinFreeGb = Math.Clamp(ToInt(RtukMinFreeGbTextBox.Text, 50), 0, 100000);

        _settings.Stream.Codec = GetComboBoxText(StreamCodecComboBox, "auto");
        _settings.Stream.Resolution = GetComboBoxText(StreamResolutionComboBox, "1920x1080");
        _settings.Stream.BitrateKbps = ToInt(StreamBitrateTextBox.Text, 2000);
        _settings.Stream.RtmpUrl = RtmpUrlTextBox.Text;
        _settings.Stream.StreamKey = StreamKeyPasswordBox.Password;
        _settings.Stream.WatchdogEnabled = StreamWatchdogCheckBox.IsChecked == true;
        _settings.Stream.CheckUrl = StreamCheckUrlTextBox.Text.Trim();
        // The restart delay is kept within 3–120 seconds and the check interval within 10–600
        // seconds.
        _settings.Stream.RestartDelaySeconds = Math.Clamp(ToInt(StreamRestartDelayTextBox.Text, 10), 3, 120);
        _settings.Stream.CheckIntervalSeconds = Math.Clamp(ToInt(StreamCheckIntervalTextBox.Text, 30), 10, 600);

        _settings.LiveLogo.LogoPath = LiveLogoPathTextBox.Text;
        var selKj = NewsTickerTemplateComboBox.SelectedValue as string;
        // Both the checked built-in id and no selection are stored as null, so only other template
        // ids are saved.
        _settings.NewsTicker.KjTemplateId = selKj != null && selKj != "ikrahaberbandi" ? selKj : null;
        _settings.Logos.NormalLogoPath = NormalLogoPathTextBox.Text;
        _settings.Logos.ReklamLogoPath = ReklamLogoPathTextBox.Text;
        // The layer takes its default from EngineLayers.Logo and is not clamped. Fade frames are
        // held to 0–250.
        _settings.Logos.Layer = ToInt(LogoLayerTextBox.Text, Core.Playout.EngineLayers.Logo);
        _settings.Logos.FadeFrames = Math.Clamp(ToInt(LogoFadeFramesTextBox.Text, 10), 0, 250);

        _settings.UiCustomization ??= new UiCustomizationSettings();
        _settings.UiCustomization.ShowMilliseconds = UiShowMillisecondsCheckBox.IsChecked == true;
        // The slider values are clamped again, this time with the UiLimits bounds.
        _settings.UiCustomization.MainFontScale = ClampDouble(UiMainFontScaleSlider.Value, UiLimits.FontMin, UiLimits.FontMax);
        _settings.UiCustomization.MediaCardScale = ClampDouble(UiMediaCardScaleSlider.Value, UiLimits.CardMin, UiLimits.CardMax);
        _settings.UiCustomization.PlaylistRowHeight = ClampDouble(UiPlaylistRowHeightSlider.Value, UiLimits.RowMin, UiLimits.RowMax);
        _settings.UiCustomization.CompactMode = UiCompactModeCheckBox.IsChecked == true;
        _settings.UiCustomization.MonitorAudioDelayMs = Math.Clamp(ToInt(UiMonitorAudioDelayTextBox.Text, 0), 0, 500);
        // The clamped delay is written back so the box shows what was saved; "900" becomes "500".
        UiMonitorAudioDelayTextBox.Text = _settings.UiCustomization.MonitorAudioDelayMs.ToString();

        _settings.WebServer ??= new WebServerSettings();
        _settings.WebServer.Enabled = WebServerEnabledCheckBox.IsChecked == true;
        _settings.WebServer.OnlyThisComputer = WebServerOnlyLocalCheckBox.IsChecked == true;
        var webPort = ToInt(WebServerPortTextBox.Text, 8750);
        // Only ports 1025–65535 are accepted. Anything else, such as 80, becomes 8750, and the box
        // is updated to match.
        _settings.WebServer.Port = webPort >= 1025 && webPort <= 65535 ? webPort : 8750;
        WebServerPortTextBox.Text = _settings.WebServer.Port.ToString();

        _settings.MediaLibrary ??= new MediaLibrarySettings();
        _settings.MediaLibrary.AutoScanEnabled = MediaAutoScanCheckBox.IsChecked == true;
        // The scan time is normalized, or set to "03:30" if it is unusable, and then written back
        // to the text box.
        _settings.MediaLibrary.AutoScanTime = Core.Media.MediaScanSchedule.NormalizeTime(MediaAutoScanTimeTextBox.Text) ?? "03:30";
        MediaAutoScanTimeTextBox.Text = _settings.MediaLibrary.AutoScanTime;

        _settings.Updates ??= new UpdateSettings();
        _settings.Updates.AutoCheckEnabled = AutoCheckUpdatesCheckBox.IsChecked == true;
        _settings.Updates.AutoDownloadEnabled = AutoDownloadUpdatesCheckBox.IsChecked == true;
        // The channel is always set to "stable", the same value GetSelectedUpdateChannel returns.
        _settings.Updates.Channel = "stable";

        ReadRemoteScheduleSyncSettingsFromUi();
    }

    /// <summary>
    /// Replaces _updateService with a new instance for the current channel. When a downloaded
    /// update is waiting, it shows that update's version, notes and install button and hides the
    /// download button. Otherwise, or if anything throws, it shows the ready status and hides the
    /// install button. Pending notes are only trimmed; they are not passed through
    /// FormatReleaseNotesForDisplay.
    /// </summary>
    private void RefreshPendingUpdateStatus()
    {
        try
        {
            _updateService = new Services.UpdateService(GetSelectedUpdateChannel());
            if (_updateService.HasPendingUpdate)
            {
                var ver = _updateService.PendingUpdateVersion ?? "-";
                UpdateStatusText.Text = $"Sürüm {ver} indirildi. Kurulum için yeniden başlatma bekleniyor.";
                var pendingNotes = _updateService.PendingUpdateReleaseNotes;
                ReleaseNotesTitleText.Text = $"Sürüm Notları — {ver} (indirildi, kurulmayı bekliyor)";
                UpdateReleaseNotesTextBox.Text = string.IsNullOrWhiteSpace(pendingNotes)
                    ? "Bu sürüm için sürüm notu bulunmuyor."
                    : pendingNotes.Trim();
                InstallPendingUpdateButton.Content = $"Sürüm {ver} Kur";
                InstallPendingUpdateButton.Visibility = Visibility.Visible;
                DownloadUpdateButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                UpdateStatusText.Text = "Hazır";
                InstallPendingUpdateButton.Visibility = Visibility.Collapsed;
            }
        }
        catch
        {
            UpdateStatusText.Text = "Hazır";
            InstallPendingUpdateButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Returns the fixed "stable" channel for every UpdateService this window creates.
    /// </summary>
    private string GetSelectedUpdateChannel()
    {
        return "stable";
    }

    private void ShowInstalledReleaseNotes()
    {
        // The title uses Major.Minor.Build, the same shape as CurrentVersionText.
        var ver = typeof(GlobalSettingsWindow).Assembly.GetName().Version;
        var verLabel = ver is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "-";
        ReleaseNotesTitleText.Text = $"Sürüm Notları — {verLabel} (kurulu sürüm)";
        try
        {
            // The notes are read from release-notes.md in the application base directory. A
            // missing file and a read failure each show their own fixed message.
            var notesPath = Path.Combine(AppContext.BaseDirectory, "release-notes.md");
            UpdateReleaseNotesTextBox.Text = File.Exists(notesPath)
                ? FormatReleaseNotesForDisplay(File.ReadAllText(notesPath))
                : "Bu sürüm için sürüm notu bulunmuyor.";
        }
        catch
        {
            UpdateReleaseNotesTextBox.Text = "Sürüm notları okunamadı.";
        }
    }

    // Markdown başlık/madde işaretlerini kullanıcı dostu düz metne çevirir.
    private static string FormatReleaseNotesForDisplay(string markdown)
    {
        // SurumNotlari.Sec is applied first, with Ceviri.Aktif, and a blank result gives an empty
        // string. CRLF is then normalized, the "#", "##" and "###" heading markers that follow a
        // newline are removed, and TrimStart strips a heading marker on the very first line.
        // Finally, "- " bullets after a newline become "•". Example: "# 2.4\r\n- fix" becomes
        // "2.4\n• fix". A bullet on the first line keeps its "- ".
        markdown = LanviTec.App.Core.Dil.SurumNotlari.Sec(markdown, LanviTec.App.Core.Dil.Ceviri.Aktif);
        if (string.IsNullOrWhiteSpace(markdown))
            return "";
        return markdown
            .Replace("\r\n", "\n")
            .Replace("\n### ", "\n")
            .Replace("\n## ", "\n")
            .Replace("\n# ", "\n")
            .TrimStart('#', ' ', '\r', '\n')
            .Replace("\n- ", "\n• ")
            .Trim();
    }

    /// <summary>
    /// Checks for updates on demand. The button is disabled throughout, and the finally block
    /// re-enables it after every return path, including after a download started from the dialog.
    /// Any exception from the check, saving, the dialog or the download ends in the catch message.
    /// </summary>
    private async void CheckUpdatesNowButton_Click(object sender, RoutedEventArgs e)
    {
        _settings.Updates ??= new UpdateSettings();
        _updateService = new Services.UpdateService(GetSelectedUpdateChannel());
        // The previous result is cleared before the new check, so a failed check leaves no stale
        // result behind.
        _lastUpdateCheckResult = null;

        CheckUpdatesNowButton.IsEnabled = false;
        DownloadUpdateButton.Visibility = Visibility.Collapsed;
        UpdateDownloadProgressBar.Value = 0;
        UpdateDownloadProgressBar.Visibility = Visibility.Collapsed;
        UpdateStatusText.Text = "Güncellemeler denetleniyor...";

        try
        {
            var result = await _updateService.CheckForUpdatesAsync();
            _lastUpdateCheckResult = result;

            // The notes panel is updated before the success and installation checks, so a failed
            // check shows the installed notes.
            if (result.UpdateFound)
            {
                ReleaseNotesTitleText.Text = $"Sürüm Notları — {result.NewVersion} (yeni sürüm)";
                UpdateReleaseNotesTextBox.Text = !string.IsNullOrWhiteSpace(result.ReleaseNotes)
                    ? FormatReleaseNotesForDisplay(result.ReleaseNotes)
                    : "Bu güncelleme için sürüm notu bulunmuyor.";
            }
            else
                ShowInstalledReleaseNotes();

            if (result.Success)
            {
                // The last-check time is recorded and saved only when the check succeeded, and
                // this happens before the not-installed branch can return.
                _settings.Updates.LastCheckUtc = DateTime.UtcNow;
                LastUpdateCheckText.Text = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                await PersistSettingsAsync();
            }

            if (!result.AppIsInstalled)
            {
                UpdateStatusText.Text = "Güncelleme kontrolü yalnızca kurulu sürümde çalışır.";
                LanviTec.App.Views.Common.AppMessageBox.Show(
                    "Bu uygulama Velopack kurulumundan çalıştırılmıyor.\n\n" +
                    "Güncelleme kontrolünü kurulu program üzerinden deneyin.",
                    "Güncelleme",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (!result.Success)
            {
                UpdateStatusText.Text = "Güncelleme kontrolü başarısız.";
                LanviTec.App.Views.Common.AppMessageBox.Show(
                    "Güncelleme kontrolü yapılamadı:\n\n" + result.ErrorMessage,
                    "Güncelleme Hatası",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            if (!result.UpdateFound)
            {
                UpdateStatusText.Text = "Program güncel.";
                LanviTec.App.Views.Common.AppMessageBox.Show(
                    "En güncel sürümü kullanıyorsunuz.\n\nSürüm: " + result.CurrentVersion,
                    "Güncelleme",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The download button is also shown, so the update can still be downloaded after the
            // dialog closes without another check.
            UpdateStatusText.Text = "Yeni sürüm bulundu: " + result.NewVersion;
            DownloadUpdateButton.Content = $"Sürüm {result.NewVersion} İndir";
            DownloadUpdateButton.Visibility = Visibility.Visible;

            var updateWindow = new UpdateAvailableWindow(
                result.CurrentVersion,
                result.NewVersion ?? "-",
                result.ReleaseNotes)
            {
                Owner = this
            };
            // ShowDialog blocks until the dialog closes. Its SelectedAction then decides what is
            // saved. An action not listed below leaves the update settings unchanged.
            updateWindow.ShowDialog();

            switch (updateWindow.SelectedAction)
            {
                case UpdateAvailableAction.Download:
                    _settings.Updates ??= new UpdateSettings();
                    // Choosing download clears any earlier skip or reminder and saves before
                    // downloading. The download runs inside this handler, so the check button
                    // stays disabled until it finishes.
                    _settings.Updates.SkippedVersion = null;
                    _settings.Updates.RemindAfterUtc = null;
                    await PersistSettingsAsync();
                    await DownloadFoundUpdateAsync();
                    break;

                case UpdateAvailableAction.RemindLater:
                    _settings.Updates ??= new UpdateSettings();
                    // The reminder is set 12 hours ahead in UTC; a choice at 10:00 UTC gives 22:00
                    // UTC.
                    _settings.Updates.RemindAfterUtc = DateTime.UtcNow.AddHours(12);
                    await PersistSettingsAsync();
                    break;

                case UpdateAvailableAction.SkipVersion:
                    _settings.Updates ??= new UpdateSettings();
                    // Skipping records the found version and clears any reminder, so the two
                    // settings do not both apply.
                    _settings.Updates.SkippedVersion = result.NewVersion;
                    _settings.Updates.RemindAfterUtc = null;
                    await PersistSettingsAsync();
                    break;
            }
        }
        catch (Exception ex)
        {
            UpdateStatusText.Text = "Güncelleme kontrolü sırasında hata oluştu.";
            LanviTec.App.Views.Common.AppMessageBox.Show(
                "Güncelleme işlemi tamamlanamadı:\n\n" + ex.Message,
                "Güncelleme Hatası",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            CheckUpdatesNowButton.IsEnabled = true;
        }
    }

    private async void DownloadUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same download path as the dialog's download choice, but does not clear
        // SkippedVersion or RemindAfterUtc.
        await DownloadFoundUpdateAsync();
    }
}
