/*
 * Part of the main window that manages the companion studio executable, reapplies settings after
 * the global settings dialog closes, and runs the update cycle. A dispatcher timer triggers
 * background update checks and downloads, but an update is only installed after the user confirms,
 * through InstallPendingUpdateAsync, which shuts down playout, the engine and the database server
 * in order. The settings handler snapshots layer and output values before opening the dialog, then
 * compares them with the reloaded settings to decide what to stop or restart. It also persists the
 * last selected inputs sub-tab in a small text file under the data root.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.IO;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;
using WinFormsMessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using WinFormsMessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using WinFormsOpenFileDialog = System.Windows.Forms.OpenFileDialog;
using WinFormsFontDialog = System.Windows.Forms.FontDialog;
using AppMessageBox = LanviTec.App.Views.Common.AppMessageBox;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCell = System.Windows.Controls.DataGridCell;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.VisualBasic.FileIO;
using System.Windows.Data;
using Brushes = System.Windows.Media.Brushes;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using RowDefinition = System.Windows.Controls.RowDefinition;
using DockPanel = System.Windows.Controls.DockPanel;
using DataGridRow = System.Windows.Controls.DataGridRow;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using CheckBox = System.Windows.Controls.CheckBox;
using TextBlock = System.Windows.Controls.TextBlock;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseButtonState = System.Windows.Input.MouseButtonState;
using Velopack;
using Keys = System.Windows.Input.Key;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;
using File = System.IO.File;
using Binding = System.Windows.Data.Binding;
using Serilog;
using Desktop = System.Environment.SpecialFolder;
using LanviTec.App.Core.Runtime;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Lisanslama;
using LanviTec.App.Core.Notifications;
using LanviTec.App.Core.Playout;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views;
using Clipboard = System.Windows.Clipboard;
using Color2 = System.Drawing.Color;
using Cursors = System.Windows.Input.Cursors;
using Application = System.Windows.Application;

using MySqlConnector;
using LanviTec.App.Views.Common;

#nullable disable

namespace LanviTec.App;

public partial class MainWindow
{
    /// <summary>
    /// Places launcher shortcuts for the studio executable on the desktop and in the Start Menu
    /// programs folder, one per start mode passed through the "--uygulama" argument.
    /// </summary>
    private void EnsureStudioShortcuts()
    {
        // Test instances never touch the user's shortcut folders.
        if (Core.Runtime.RuntimeEnvironment.IsTestInstance)
            return;

        // Shortcuts are only meaningful when the studio executable sits next to this application;
        // otherwise nothing is created or removed.
        string studioExe = Path.Combine(AppContext.BaseDirectory, "SelvabexStudio.exe");
        if (!File.Exists(studioExe))
            return;
        // The main executable supplies the shortcut icon, so both shortcuts look like the main
        // app.
        string iconPath = Path.Combine(AppContext.BaseDirectory, "LanviTec.App.exe");

        var folders = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs)
        };

        foreach (var folder in folders)
        {
            // ASCII ad: Windows'ta Türkçe "İ" (U+0130) ve bazı aksanlı harfler
            // kısayol adlarında sorun çıkarabiliyor. Eski Türkçe adlı kısayolları temizle.
            foreach (var old in new[] { "Calsafen KJ Studio.lnk", "Calsafen Medya Yönetimi.lnk" })
            {
                // Deleting a missing file does not throw, and any other error (locked file, no
                // access) is ignored so the new shortcuts are still attempted.
                try { File.Delete(Path.Combine(folder, old)); } catch { }
            }
            CreateShortcutIfMissing(Path.Combine(folder, "selvabex KJ Studio.lnk"), studioExe,
                "--uygulama kj", "KJ şablonları ve canlı KJ", iconPath);
            CreateShortcutIfMissing(Path.Combine(folder, "selvabex Medya Yönetimi.lnk"), studioExe,
                "--uygulama medya", "Medya, kategoriler ve liste hazırlama", iconPath);
        }
    }

    /// <summary>
    /// Creates a .lnk file through the WScript.Shell COM object using late binding; an existing
    /// file at linkPath is never overwritten, so user edits to a shortcut survive later calls.
    /// </summary>
    private static void CreateShortcutIfMissing(string linkPath, string target, string args, string description, string icon)
    {
        try
        {
            // A path without a directory part cannot be a valid shortcut location, for example
            // when GetFolderPath returned an empty string.
            if (File.Exists(linkPath) || string.IsNullOrWhiteSpace(Path.GetDirectoryName(linkPath)))
                return;
            // On a system without the Windows Script Host registration the type is null and the
            // shortcut is silently skipped.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
                return;
            dynamic shell = Activator.CreateInstance(shellType);
            dynamic shortcut = shell.CreateShortcut(linkPath);
            shortcut.TargetPath = target;
            shortcut.Arguments = args;
            shortcut.WorkingDirectory = Path.GetDirectoryName(target);
            shortcut.Description = description;
            // The ",0" suffix selects the first icon resource inside the executable.
            shortcut.IconLocation = icon + ",0";
            shortcut.Save();
        }
        catch (Exception ex)
        {
            // Shortcut failures are only logged; startup continues.
            AppLog.Warn(ex, "Kısayol oluşturulamadı: " + linkPath);
        }
    }

    /// <summary>
    /// Opens the studio in the given mode: it launches the executable with the mode and
    /// WebServerPort, or, when the executable is absent, opens the same mode as a page on the local
    /// web server in the default browser.
    /// </summary>
    private void OpenStudioWindow(string kip)
    {
        try
        {
            string exe = Path.Combine(AppContext.BaseDirectory, "SelvabexStudio.exe");
            if (!File.Exists(exe))
            {
                // UseShellExecute is required so the URL is handed to the registered browser
                // instead of being run as a program.
                Process.Start(new ProcessStartInfo($"http://127.0.0.1:{WebServerLocalPort}/?uygulama={kip}") { UseShellExecute = true });
                return;
            }
            Process.Start(new ProcessStartInfo(exe, $"--uygulama {kip} --port {WebServerPort}") { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            ShowAlarm("Pencere açılamadı: " + ex.Message, AlarmLevel.Warning);
        }
    }

    /// <summary>
    /// Stops graphics left on layers whose number changed in the settings dialog, so an overlay
    /// does not stay frozen on its old layer while new output goes to the new one. Each old*
    /// argument is the layer captured before the dialog opened.
    /// </summary>
    private async Task ClearOverlaysOnChangedLayersAsync(int oldBannerLayer, int oldPromoMovLayer, int oldPromoHtmlLayer, int oldLogoLayer, bool promoWasPlaying)
    {
        // Without an engine connection there is nothing to stop; the layer changes simply apply to
        // the next playback.
        if (!_engine.IsConnected)
            return;
        try
        {
            // Same rule as used for the old value: a configured layer is taken only when it is
            // above ProgramVideo; null settings or a lower layer fall back to AutoBanner.
            var currentBannerLayer = _autoBannerSettings?.Layer is > EngineLayers.ProgramVideo and var l ? l : EngineLayers.AutoBanner;
            if (currentBannerLayer != oldBannerLayer && _isAutoBannerOverlayPlaying)
                await StopAutoBannerOverlayAsync(oldBannerLayer);

            int newMovLayer = GetSafePromoLayer(_promoOverlaySettings.BaseMovLayer, EngineLayers.PromoMov);
            int newHtmlLayer = GetSafePromoLayer(_promoOverlaySettings.HtmlLayer, EngineLayers.PromoHtml);
            // A running promo is always stopped on its old layers, even when the layers did not
            // change, because the caller resets the promo runtime state right after this method.
            if (promoWasPlaying)
            {
                await _engine.SendQuietAsync($"STOP 1-{oldPromoHtmlLayer}");
                await _engine.SendQuietAsync($"STOP 1-{oldPromoMovLayer}");
            }
            else if (newMovLayer != oldPromoMovLayer || newHtmlLayer != oldPromoHtmlLayer)
            {
                await _engine.SendQuietAsync($"STOP 1-{oldPromoHtmlLayer}");
                await _engine.SendQuietAsync($"STOP 1-{oldPromoMovLayer}");
            }

            // The logo is only moved when one is actually shown: the old layer is stopped and the
            // same file is played again through ChangeLogoWithFadeAsync.
            if (GetLogoLayer() != oldLogoLayer && !string.IsNullOrWhiteSpace(_currentAutoLogoPath))
            {
                // The path is captured before the awaits so the same logo is re-shown after the
                // stop command.
                var logoPath = _currentAutoLogoPath;
                await _engine.SendQuietAsync($"STOP 1-{oldLogoLayer}");
                await ChangeLogoWithFadeAsync(logoPath);
            }
        }
        catch (Exception ex) { AppLog.Warn(ex, "Katman değişikliği sonrası eski grafikler temizlenemedi."); }
    }

    /// <summary>
    /// Opens the global settings dialog and, after it closes, reloads settings from disk and
    /// reapplies every area the dialog can change.
    /// </summary>
    private async void MediaSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // These values are snapshotted before the dialog so the reloaded settings can be
            // compared afterwards; the defaults must match those used in the comparison at the NDI
            // step, or a missing section would look like a change.
            var oldNdiName = _appSettings.NdiOutput?.Name ?? "selvabexTV Onair";
            var oldNdiAllowFields = _appSettings.NdiOutput?.AllowFields ?? true;
            var oldVirtualCameraEnabled = _appSettings.NdiOutput?.VirtualCameraEnabled ?? false;
            var oldBannerLayer = _autoBannerSettings?.Layer is > EngineLayers.ProgramVideo and var bl ? bl : EngineLayers.AutoBanner;
            var oldPromoMovLayer = GetSafePromoLayer(_promoOverlaySettings?.BaseMovLayer ?? EngineLayers.PromoMov, EngineLayers.PromoMov);
            var oldPromoHtmlLayer = GetSafePromoLayer(_promoOverlaySettings?.HtmlLayer ?? EngineLayers.PromoHtml, EngineLayers.PromoHtml);
            var oldLogoLayer = GetLogoLayer();

            var w = new GlobalSettingsWindow(_database, _mediaRootFolder)
            {
                Owner = this
            };

            w.RemoteScheduleSendNowRequested += async () =>
            {
                await ReloadAppSettingsForRemoteScheduleAsync();
                await SendRemoteScheduleNowAsync(force: true);
            };

            var installUpdateRequested = false;
            // The dialog only raises a flag here; the install runs after ShowDialog returns,
            // because installing shuts the application down and must not run while the modal
            // window is open.
            w.InstallPendingUpdateRequested += (_, _) => installUpdateRequested = true;

            var dialogResult = w.ShowDialog();

            // "Yayın Motoru > Güncelleme" sekmesi geri sayımı kaçırıp indirilmiş güncellemeyi
            // kurmayı isterse: pencere kapandıktan SONRA kurar (yayın kesileceği onaylanır).
            if (installUpdateRequested)
            {
                await InstallPendingUpdateAsync();
            }
            else if (dialogResult == true || w.WroteToDisk)
            {
                _appSettings = await _settingsService.LoadAsync();

                if (_appSettings.AutoBannerOverlay == null)
                    _appSettings.AutoBannerOverlay = new AutoBannerOverlaySettings();

                await RefreshNewsTickerSourceAsync();

                _autoBannerSettings = _appSettings.AutoBannerOverlay;
                NormalizeUiCustomizationSettings();
                ApplyUiCustomizationSettings();
                LoudnessNormalizeToggle.IsChecked = _appSettings.Loudness?.NormalizeEnabled ?? false;
                EnsureAudioProcessingAsync(force: true);
                ApplyRedundancyAfterSettingsAsync();

                if (_appSettings.PromoOverlay == null)
                    _appSettings.PromoOverlay = new PromoOverlaySettings();

                // Read before ResetPromoOverlayRuntimeState clears the playing state, because
                // ClearOverlaysOnChangedLayersAsync needs to know whether the old promo layers are
                // still in use.
                var promoWasPlaying = _isPromoOverlayPlaying;
                _promoOverlaySettings = _appSettings.PromoOverlay;

                await ClearOverlaysOnChangedLayersAsync(oldBannerLayer, oldPromoMovLayer, oldPromoHtmlLayer, oldLogoLayer, promoWasPlaying);
                ResetPromoOverlayRuntimeState();

                if (w.ChannelVideoModeChanged)
                {
                    AppMessageBox.Show(
                        $"Yayın biçimi {_appSettings.External.ChannelVideoMode} olarak kaydedildi.\n\n" +
                        "Program yeniden açıldığında bütün çıkışlar (DeckLink, stream, RTÜK, önizleme) bu biçimle çalışır.",
                        "Yayın Biçimi", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // The fullscreen output is reopened only when it is enabled and currently open on
                // a different monitor; _openedFullscreenMonitor is updated only on success, so a
                // failed move leaves it pointing at the monitor still in use.
                if (_fullscreenEnabled &&
                    _openedFullscreenMonitor.HasValue &&
                    _openedFullscreenMonitor.Value != _appSettings.Fullscreen.MonitorIndex)
                {
                    try
                    {
                        await OpenFullscreenOutputAsync(_appSettings.Fullscreen.MonitorIndex);
                        _openedFullscreenMonitor = _appSettings.Fullscreen.MonitorIndex;
                    }
                    catch (Exception ex)
                    {
                        ShowAlarm("Tam ekran yeni monitörde açılamadı: " + ex.Message, AlarmLevel.Warning);
                    }
                }

                if (_appSettings.RemoteScheduleSync == null)
                    _appSettings.RemoteScheduleSync = new RemoteScheduleSyncSettings();

                if (_ndiOutputEnabled)
                {
                    var newNdiName = _appSettings.NdiOutput?.Name ?? "selvabexTV Onair";
                    var newNdiAllowFields = _appSettings.NdiOutput?.AllowFields ?? true;
                    var newVirtualCameraEnabled = _appSettings.NdiOutput?.VirtualCameraEnabled ?? false;
                    // A changed name (compared after trimming, case-sensitive) or a changed fields
                    // flag needs a full stop and start of the output; a virtual camera change
                    // alone is applied in place. For example, "Onair " changed to "Onair" counts
                    // as no change.
                    var ndiConsumerSettingsChanged =
                        !string.Equals(oldNdiName?.Trim(), newNdiName?.Trim(), StringComparison.Ordinal) ||
                        oldNdiAllowFields != newNdiAllowFields;
                    var virtualCameraSettingChanged = oldVirtualCameraEnabled != newVirtualCameraEnabled;

                    try
                    {
                        if (ndiConsumerSettingsChanged)
                        {
                            await StopNdiOutputAsync();
                            await StartNdiOutputAsync();
                        }
                        else if (virtualCameraSettingChanged)
                            await ApplyVirtualCameraSettingAsync();
                    }
                    catch (Exception ex)
                    {
                        // Only a failed restart leaves the output stopped, so the toggle is turned
                        // off to match; a failed virtual camera change keeps the output running.
                        if (ndiConsumerSettingsChanged)
                        {
                            _ndiOutputEnabled = false;
                            SetTopButtonState(NdiOutputButton, false);
                        }

                        AppMessageBox.Show(
                            ndiConsumerSettingsChanged
                                ? $"NDI ayarı değişti fakat NDI yeniden başlatılamadı:\n\n{ex.Message}"
                                : $"Sanal kamera ayarı uygulanamadı:\n\n{ex.Message}",
                            "NDI Output", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

                // Media roots may have changed, so the list is reloaded first and the playlist's
                // category names and colors are then copied from it before the grid and browser
                // are rebuilt.
                _mediaRootFolders = GetMediaRootFoldersFromSettings();
                await LoadMediaListAsync();
                RefreshPlaylistColorsFromMediaList();
                RefreshPlaylistAfterEdit();
                BuildMediaBrowser();
            }
        }
        catch (Exception ex)
        {
            AppMessageBox.Show($"Ayarlar penceresi açılırken hata oluştu:\n\n{ex.Message}\n\n{ex.StackTrace}", "Ayarlar", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    // Bekleyen (indirilmiş ama kurulmamış) güncellemeyi kurar ve programı yeniden başlatır.
    private async Task InstallPendingUpdateAsync()
    {
        // The service is kept outside the try so its PendingUpdateVersion can be shown in the
        // on-air warning and written to the log.
        UpdateService service;
        try
        {
            service = new UpdateService(_appSettings.Updates?.Channel ?? "stable");
            if (!service.HasPendingUpdate)
            {
                AppMessageBox.Show("Kurulmayı bekleyen bir güncelleme bulunamadı.", "Güncelleme", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Güncelleme durumu okunamadı.");
            AppMessageBox.Show("Güncelleme durumu okunamadı:\n" + ex.Message, "Güncelleme");
            return;
        }

        // A playing item or an active filler counts as on air; the confirmation defaults to No so
        // that pressing Enter does not cut the broadcast.
        if (_currentPlayingItem != null || _fillerActive)
        {
            var go = AppMessageBox.Show(
                "Şu an YAYIN VAR.\n\n" +
                $"Sürüm {service.PendingUpdateVersion ?? "-"} kurulurken yayın motoru kapatılacak ve yayın program yeniden açılana kadar " +
                "(genellikle 1-2 dakika) KESİLECEK.\n\nGüncellemeyi şimdi kurmak istiyor musunuz?",
                "Güncelleme — Yayın Kesilecek", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (go != MessageBoxResult.Yes)
                return;
        }

        AppLog.Info("Güncelleme kurulumu başlatıldı: " + service.PendingUpdateVersion);
        StopPlayoutSafetyMonitoring();
        SaveDockLayout();
        SaveWindowPlacement();
        // The closing flag also makes the update timer handler skip its work, and disabling crash
        // restart stops the intentional shutdown from being treated as a crash.
        _isClosingApp = true;
        App.DisableCrashRestart();
        ShowGlobalBusy("Güncelleme kuruluyor", "Oturum kaydediliyor...", 10);

        try
        {
            // The session is saved only when it was loaded successfully and startup did not fail,
            // so an incomplete in-memory state does not overwrite the saved session.
            if (_allowSessionSave && _sessionLoadedSuccessfully && !_startupFailed)
            {
                SavePlayoutSessionState();
                FlushPlayoutSessionState();
                await SaveKjItemsAsync();
            }

            await StopAutoBannerOverlayAsync();

            UpdateGlobalBusy("Yayın motoru kapatılıyor...", 55);
            // The engine is shut down before the database server, and logging is shut down last,
            // just before the updater takes over and restarts the program.
            await ShutdownEngineOnExitAsync();

            UpdateGlobalBusy("MariaDB kapatılıyor...", 80);
            await _mariaDbServer.StopAsync();

            UpdateGlobalBusy("Güncelleme uygulanıyor, program yeniden başlayacak...", 95);
            AppLog.Shutdown();

            service.ApplyPendingUpdateAndRestart();
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Güncelleme kurulamadı.");

            // Kurulum zaten "busy/isClosingApp" modunda çalışır. Yayın motoru kapatıldıktan
            // sonra bu akış yarım kalırsa uygulama açık ama pasif kalabiliyor (çökmüş gibi).
            // Artık yayın kapatıldığı için programı bu hatayla kapatıyoruz; kullanıcı yeniden açar.
            AppMessageBox.Show(
                $"Güncelleme kurulamadı:\n\n{ex.Message}\n\nYayın motoru kapatıldığı için program şimdi kapanacak. Lütfen programı yeniden açın.",
                "Güncelleme Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            // By this point the engine may already be stopped, so the application closes without
            // the usual confirmation instead of staying open in a passive, busy state.
            _allowCloseWithoutQuestion = true;
            Close();
        }
    }

    /// <summary>
    /// Copies only the remote schedule section from disk into the live settings, so a send
    /// requested from the open dialog uses values the dialog has just saved without replacing the
    /// rest of _appSettings. If loading fails, the current settings are kept.
    /// </summary>
    private async Task ReloadAppSettingsForRemoteScheduleAsync()
    {
        try
        {
            var saved = await _settingsService.LoadAsync();
            if (saved.RemoteScheduleSync == null)
                saved.RemoteScheduleSync = new RemoteScheduleSyncSettings();

            _appSettings.RemoteScheduleSync = saved.RemoteScheduleSync;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reapplies category defaults to each playlist item one at a time, then refreshes the grid
    /// once at the end instead of once per item.
    /// </summary>
    private async Task RefreshPlaylistCategoryDefaultsAsync()
    {
        foreach (var item in _playlistItems)
            await ApplyCategoryDefaultsToPlaylistItemAsync(item, true);
        PlaylistDataGrid.Items.Refresh();
    }

    /// <summary>
    /// Copies category name and color onto each playlist item from the media item with the same Id
    /// (first match); items with no match keep their current values.
    /// </summary>
    private void RefreshPlaylistColorsFromMediaList()
    {
        foreach (var playlistItem in _playlistItems)
        {
            var mediaItem = _allMediaFiles.FirstOrDefault(m => m.Id == playlistItem.Id);
            if (mediaItem != null)
            {
                playlistItem.CategoryName = mediaItem.CategoryName;
                playlistItem.CategoryColor = mediaItem.CategoryColor;
            }
        }
        PlaylistDataGrid.Items.Refresh();
    }
    /// <summary>
    /// Removing the handler before adding it keeps a single subscription when this is called more
    /// than once. The first tick waits FirstUpdateCheckDelay, and each tick then switches the
    /// interval to UpdateCheckInterval.
    /// </summary>
    private void StartAutoUpdateCheck()
    {
        _updateCheckTimer.Tick -= UpdateCheckTimer_Tick;
        _updateCheckTimer.Tick += UpdateCheckTimer_Tick;
        _updateCheckTimer.Interval = FirstUpdateCheckDelay;
        _updateCheckTimer.Start();
    }

    /// <summary>
    /// The interval is changed before any early return, so a tick skipped because of the flags
    /// below still moves the timer to the regular interval.
    /// </summary>
    private async void UpdateCheckTimer_Tick(object? sender, EventArgs e)
    {
        _updateCheckTimer.Interval = UpdateCheckInterval;

        // The busy flag prevents overlapping checks, since the timer keeps ticking while this
        // async void handler is awaiting; after a shutdown for update has begun, no new check
        // starts.
        if (_updateCheckBusy || _isClosingApp)
            return;

        var updates = _appSettings.Updates ?? (_appSettings.Updates = new UpdateSettings());

        if (!updates.AutoCheckEnabled)
            return;

        _updateCheckBusy = true;

        try
        {
            await RunAutoUpdateCheckAsync(updates);
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Otomatik güncelleme denetimi başarısız.");
        }
        finally
        {
            _updateCheckBusy = false;
        }
    }

    /// <summary>
    /// Runs one update cycle. A pending download is announced and nothing more is done; otherwise
    /// the check result passes through filters (success, installed app, update found, not skipped,
    /// not postponed) before anything is downloaded.
    /// </summary>
    private async Task RunAutoUpdateCheckAsync(UpdateSettings updates)
    {
        var service = new UpdateService(updates.Channel ?? "stable");

        // İndirilmiş ama kurulmayı bekleyen güncelleme var: yeniden indirme, bildir.
        // Kurulum kullanıcının onayıyla yapılır (yayın anında kapatma olmasın).
        if (service.HasPendingUpdate)
        {
            NotifyUpdateOnce(service.PendingUpdateVersion,
                $"Güncelleme {service.PendingUpdateVersion} indirildi, kurulmayı bekliyor. Kurmak için: Ayarlar > Güncelleme > Şimdi Kur (program kısa süre kapanıp açılır).");
            return;
        }

        var result = await service.CheckForUpdatesAsync();

        if (!result.Success || !result.AppIsInstalled)
            return;

        // Denetim yapıldı: sonraki denetimin aralığı her yeniden başlatmada sıfırlanmasın.
        await _settingsService.UpdateAsync(s =>
        {
            s.Updates ??= new UpdateSettings();
            s.Updates.LastCheckUtc = DateTime.UtcNow;
        });

        if (!result.UpdateFound || string.IsNullOrWhiteSpace(result.NewVersion))
            return;

        // The skipped-version comparison ignores case; RemindAfterUtc in the future keeps the
        // cycle silent until that time has passed.
        if (string.Equals(result.NewVersion, updates.SkippedVersion, StringComparison.OrdinalIgnoreCase))
            return;

        if (updates.RemindAfterUtc.HasValue && updates.RemindAfterUtc.Value > DateTime.UtcNow)
            return;

        AppLog.Info($"Yeni sürüm bulundu: {result.NewVersion} (kurulu {result.CurrentVersion}).");

        // Without auto-download or without a licence update right, the user is only told that a
        // version exists.
        if (!updates.AutoDownloadEnabled || !Lisans.GuncellemeHakkiVar)
        {
            NotifyUpdateOnce(result.NewVersion, $"Yeni sürüm {result.NewVersion} hazır. İndirip kurmak için: Ayarlar > Güncelleme.");
            return;
        }

        // Arka planda indir ama KURMA: program kapatılıp açılmasın, yayın kesilmesin.
        // Kurulum yalnız kullanıcı "Şimdi Güncelle" dediğinde yapılır (InstallPendingUpdateAsync).
        var download = await service.DownloadUpdateAsync();
        // A cancelled download is neither logged nor announced; any other failure is logged and
        // announced with its error message.
        if (download.Success)
        {
            AppLog.Info("Güncelleme arka planda indirildi: " + download.Version);
            NotifyUpdateOnce(download.Version,
                $"Güncelleme {download.Version} indirildi. Kurmak için: Ayarlar > Güncelleme > Şimdi Kur (program kısa süre kapanıp açılır).");
        }
        else if (!download.WasCancelled)
        {
            AppLog.Warn("Güncelleme arka planda indirilemedi: " + download.ErrorMessage);
            NotifyUpdateOnce(result.NewVersion, $"Yeni sürüm {result.NewVersion} var ama indirilemedi ({download.ErrorMessage}). Ayarlar > Güncelleme'den tekrar deneyin.");
        }
    }

    /// <summary>
    /// Suppresses repeating the same notice on every timer tick. The key is the version plus the
    /// message length, so "2.1.0" with a 120-character message gives "2.1.0|120" and is shown once,
    /// while a different version or a message of another length is shown again.
    /// </summary>
    private void NotifyUpdateOnce(string? version, string message)
    {
        var key = (version ?? "") + "|" + message.Length;
        if (string.Equals(_lastUpdateNotificationKey, key, StringComparison.Ordinal))
            return;

        _lastUpdateNotificationKey = key;

        ShowAlarm(message, AlarmLevel.Info);
        AppToast.Show(message, "Güncelleme", ToastKind.Info);
        // The tag built from the version lets the notifier tell notices for different versions
        // apart.
        Notifier.Send("guncelleme", "Güncelleme", message, "guncelleme-" + (version ?? ""));
    }
    private static string InputsTabFile => Path.Combine(AppPaths.DataRoot, "girisler-sekmesi.txt");

    // GİRİŞLER butonunun son seçili alt sekmesi.
    private void RestoreInputsTab()
    {
        try
        {
            if (File.Exists(InputsTabFile) && Enum.TryParse<InputsTab>(
                File.ReadAllText(InputsTabFile).Trim(), true, out var tab))
            {
                _inputsTab = tab;
            }
        }
        catch (Exception ex) { AppLog.Debug("GİRİŞLER sekmesi okunamadı: " + ex.Message); }
        ApplyInputsTabVisual();
    }

    private void SaveInputsTab()
    {
        try
        {
            // The enum name is written as plain text, so RestoreInputsTab can parse it back.
            LanviTec.App.Core.IO.AtomicFile.WriteAllText(InputsTabFile, _inputsTab.ToString(), true);
        }
        catch (Exception ex)
        {
            AppLog.Debug("GİRİŞLER sekmesi kaydedilemedi: " + ex.Message);
        }
    }

    /// <summary>
    /// Every inputs tab except Web counts as a live source.
    /// </summary>
    private static bool IsLiveSourceTab(InputsTab tab) => tab != InputsTab.Web;
    private async void InputsTabButton_Checked(object sender, RoutedEventArgs e)
    {
        // The flag blocks this handler while tab buttons are being checked from code, so restoring
        // the visuals does not trigger another switch.
        if (_applyingInputsTab) return;
        // The button's Tag must hold an exact, case-sensitive InputsTab name; any other sender or
        // tag is ignored.
        if (sender is not System.Windows.FrameworkElement { Tag: string tag }
            || !Enum.TryParse<InputsTab>(tag, out var tab))
            return;
        try
        {
            await SwitchInputsTabAsync(tab);
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "GİRİŞLER alt sekmesi değiştirilemedi.");
        }
    }
}
