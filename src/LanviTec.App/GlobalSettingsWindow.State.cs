/*
 * Holds the settings window's working copy of AppSettings and moves it between the controls and
 * disk. On Loaded, the settings file is read, the load methods fill the controls, stored category
 * ticks seed the check lists, and categories come from the database. The read methods copy control
 * values back into the same _settings object, because _autoBannerSettings, _promoOverlaySettings
 * and the remote section are the very objects held inside it; PersistSettingsAsync then writes
 * everything at once. Sending the schedule writes only its own section early and sets WroteToDisk,
 * and installing an update is handed to the main window through an event before closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LanviTec.App.Core.Devices;
using LanviTec.App.Core.Dil;
using LanviTec.App.Core.Lisanslama;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Playout;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;

namespace LanviTec.App;

// The window's state, its loading and the handlers the form wires that no other part holds.
public partial class GlobalSettingsWindow
{
    /// <summary>
    /// Reads and writes the settings file; the same instance serves loading, full saves and the
    /// single-section update done when the schedule is sent.
    /// </summary>
    private readonly AppSettingsService _settingsService = new();
    private readonly string? _mediaRootFolder;
    /// <summary>
    /// Working copy, replaced on Loaded; until then it is a default object.
    /// </summary>
    private AppSettings _settings = new();
    private AutoBannerOverlaySettings _autoBannerSettings = new();
    private PromoOverlaySettings _promoOverlaySettings = new();
    private string _loadedChannelVideoMode = "1080p5000";

    /// <summary>
    /// Case-insensitively unique list shown in MediaRootFoldersListBox;
    /// SyncMediaRootFoldersToSettings copies it into _settings after each change.
    /// </summary>
    private readonly ObservableCollection<string> _mediaRootFolders = new();
    private readonly ObservableCollection<MediaCategory> _categories = new();
    // Category id -> name as stored in the database, so grid renames can be traced on save.
    private readonly Dictionary<int, string> _originalCategoryNames = new();
    private readonly ObservableCollection<StreamTarget> _streamExtraTargets = new();
    /// <summary>
    /// Category check lists bound in the constructor; each item holds a name and a tick, and only
    /// ticked names are written back to the settings.
    /// </summary>
    private readonly ObservableCollection<AutoBannerCategoryCheckItem> _autoBannerCategoryItems = new();
    private readonly ObservableCollection<PromoCategoryCheckItem> _promoOnAirCategoryItems = new();
    private readonly ObservableCollection<PromoCategoryCheckItem> _promoInVideoCategoryItems = new();

    /// <summary>
    /// Set when the window already wrote to the database or the settings file before closing, so
    /// the main window reloads even after Cancel.
    /// </summary>
    public bool WroteToDisk { get; private set; }

    /// <summary>"Şimdi gönder": the main window sends the schedule with the saved API settings.</summary>
    public event Func<Task>? RemoteScheduleSendNowRequested;

    /// <summary>The install runs in the main window after this window has closed.</summary>
    public event EventHandler? InstallPendingUpdateRequested;

    /// <summary>
    /// mediaRootFolder fills the folder box only when the stored settings leave it empty.
    /// </summary>
    public GlobalSettingsWindow(DatabaseService database, string? mediaRootFolder)
    {
        InitializeComponent();
        WindowChromeHelper.Attach(this, CustomTitleBar, TitleMinimizeButton, TitleMaximizeButton, TitleCloseButton);
        _database = database;
        _mediaRootFolder = mediaRootFolder;
        // Built with the channel GetSelectedUpdateChannel returns at this point, before Loaded has
        // read the settings file.
        _updateService = new UpdateService(GetSelectedUpdateChannel());

        MediaRootFoldersListBox.ItemsSource = _mediaRootFolders;
        AutoBannerCategoriesListBox.ItemsSource = _autoBannerCategoryItems;
        PromoOnAirCategoriesListBox.ItemsSource = _promoOnAirCategoryItems;
        PromoInVideoCategoriesListBox.ItemsSource = _promoInVideoCategoryItems;

        // Loading is deferred to Loaded and runs asynchronously, so the constructor itself never
        // reads the settings file.
        Loaded += GlobalSettingsWindow_Loaded;
    }

    /// <summary>
    /// async void with nothing awaiting it, so every exception is caught below, logged and shown;
    /// the window then stays open with whatever was filled so far.
    /// </summary>
    private async void GlobalSettingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _settings = await _settingsService.LoadAsync();
            // ??= stores a new section in _settings when it is missing, so the field and _settings
            // share one object and later edits reach the saved file.
            _autoBannerSettings = _settings.AutoBannerOverlay ??= new AutoBannerOverlaySettings();
            _promoOverlaySettings = _settings.PromoOverlay ??= new PromoOverlaySettings();

            // With no list stored yet, the single legacy root stands as the list.
            var roots = _settings.MediaRootFolders is { Count: > 0 } list ? list : new List<string> { _settings.MediaRootFolder ?? "" };
            // Blank entries are skipped, so a legacy null root, turned into an empty string above,
            // adds nothing.
            foreach (var root in roots.Where(r => !string.IsNullOrWhiteSpace(r)))
                _mediaRootFolders.Add(root);

            LoadSettingsToUi();
            // The folder passed by the caller fills the box only when the stored settings left it
            // blank.
            if (string.IsNullOrWhiteSpace(MediaFolderTextBox.Text))
                MediaFolderTextBox.Text = _mediaRootFolder ?? "";
            LoadAutoBannerSettingsToUi();
            LoadPromoOverlaySettingsToUi();
            LoadRemoteScheduleSyncSettingsToUi();
            DilVeLisansiHazirla();
            ResetCategoryForm();

            // The stored ticks seed the check lists; RefreshCategoryCheckLists keeps them for the
            // categories that exist.
            foreach (var name in _autoBannerSettings.EnabledCategories ?? new List<string>())
                _autoBannerCategoryItems.Add(new AutoBannerCategoryCheckItem { Name = name, IsEnabled = true });
            foreach (var name in _promoOverlaySettings.EnabledOnAirCategories ?? new List<string>())
                _promoOnAirCategoryItems.Add(new PromoCategoryCheckItem { Name = name, IsEnabled = true });
            foreach (var name in _promoOverlaySettings.InVideoPromoCategories ?? new List<string>())
                _promoInVideoCategoryItems.Add(new PromoCategoryCheckItem { Name = name, IsEnabled = true });

            await LoadCategoriesAsync();
            RefreshCategoryCheckLists();
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Ayarlar penceresi yüklenemedi.");
            AppMessageBox.Show("Ayarlar yüklenemedi:\n\n" + ex.Message, "Ayarlar", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Writes the session settings to data/settings.json (secrets encrypted there).</summary>
    private Task PersistSettingsAsync() => _settingsService.SaveAsync(_settings);

    /// <summary>
    /// Example: "D:\Media" and "d:\media" collapse to the first spelling, and blank entries are
    /// dropped.
    /// </summary>
    private void SyncMediaRootFoldersToSettings()
    {
        _settings.MediaRootFolders = _mediaRootFolders
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The single root follows the first listed one; with an empty list a folder picked
        // through SelectFolderButton stays the only root.
        _settings.MediaRootFolder = _settings.MediaRootFolders.FirstOrDefault() ?? _settings.MediaRootFolder;
    }

    private void AddMediaRootFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var folder = MediaFolderTextBox.Text.Trim();
        // Only an existing directory, typed or picked into MediaFolderTextBox, can be added.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            AppMessageBox.Show("Önce var olan bir klasör seçin.", "Medya Klasörü");
            return;
        }

        // A folder already listed in any letter case is not added again, but the settings are
        // still resynced.
        if (!_mediaRootFolders.Any(x => string.Equals(x, folder, StringComparison.OrdinalIgnoreCase)))
            _mediaRootFolders.Add(folder);
        SyncMediaRootFoldersToSettings();
    }

    private void RemoveMediaRootFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (MediaRootFoldersListBox.SelectedItem is not string folder)
            return;

        _mediaRootFolders.Remove(folder);
        // Without this, removing the last listed folder would leave the single root on it, because
        // the sync keeps MediaRootFolder when the list is empty.
        if (string.Equals(_settings.MediaRootFolder, folder, StringComparison.OrdinalIgnoreCase))
            _settings.MediaRootFolder = null;
        SyncMediaRootFoldersToSettings();
    }

    // ---------- Çıkış kartları ----------
    private void ReadOutputCardSettingsFromUi()
    {
        // External is created when missing; unchecked boxes store false, and an empty keyer choice
        // stores "default".
        var e = _settings.External ??= new ExternalSettings();
        e.EmbeddedAudio = ExternalEmbeddedAudioCheckBox.IsChecked == true;
        e.Vanc = ExternalVancCheckBox.IsChecked == true;
        e.LowLatency = ExternalLowLatencyCheckBox.IsChecked == true;
        e.Keyer = ExternalKeyerComboBox.SelectedValue as string ?? "default";

        // While the scan is still running no card is selectable, so the stored device stays.
        if (ExternalDecklinkComboBox.SelectedItem is OutputCardInfo { IsUnsupported: false } card)
            e.DecklinkDevice = card.DeviceNumber;
        else if (ExternalDecklinkComboBox.SelectedItem is ManualPort port)
            e.DecklinkDevice = port.Number;

        // Extra ports are rewritten only when rows exist; with no rows, the stored list stays as
        // it was. Each row is a DockPanel whose first CheckBox carries the device number in Tag
        // and whose first ComboBox gives the source, with "program" used when none is chosen.
        if (ExternalExtraPortsPanel.Children.Count > 0)
        {
            e.ExtraPorts = ExternalExtraPortsPanel.Children.OfType<DockPanel>()
                .Select(row => (Check: row.Children.OfType<CheckBox>().First(), Source: row.Children.OfType<ComboBox>().First()))
                .Where(r => r.Check.IsChecked == true && r.Check.Tag is int)
                .Select(r => new ExternalExtraPort { Device = (int)r.Check.Tag, Source = r.Source.SelectedValue as string ?? "program" })
                .ToList();
        }
    }

    private void UpdateOutputCardInfo()
    {
        // Unsupported cards are matched before the general card case, so they never show features;
        // a card with an empty ModelName shows only its Features.
        ExternalCardInfoText.Text = ExternalDecklinkComboBox.SelectedItem switch
        {
            OutputCardInfo { IsUnsupported: true } => "Bu kartın sürücü desteği yok; çıkış için seçilemez.",
            OutputCardInfo card => (card.ModelName.Length > 0 ? card.ModelName + " — " : "") + card.Features,
            ManualPort => "Kart bulunamadı; port numarası elle seçildi.",
            _ => ""
        };
    }

    private void ExternalDecklinkComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateOutputCardInfo();

    private async void RefreshOutputCardsButton_Click(object sender, RoutedEventArgs e)
    {
        // Choices made on screen are kept across the rescan.
        ReadOutputCardSettingsFromUi();
        // The device number just read is passed to RefreshOutputCardsAsync along with the rescan.
        await RefreshOutputCardsAsync(_settings.External.DecklinkDevice);
    }

    // ---------- Bant reklam ----------
    private void LoadAutoBannerSettingsToUi()
    {
        var b = _autoBannerSettings;
        AutoBannerEnabledCheckBox.IsChecked = b.Enabled;
        AutoBannerFolderTextBox.Text = b.BannerFolder ?? "";
        AutoBannerFirstDelayTextBox.Text = b.FirstDelaySeconds.ToString();
        AutoBannerIntervalTextBox.Text = b.IntervalSeconds.ToString();
        AutoBannerMinRemainingTextBox.Text = b.MinRemainingSeconds.ToString();
        AutoBannerLayerTextBox.Text = b.Layer.ToString();
        AutoBannerRandomPlayCheckBox.IsChecked = b.RandomPlay;
        AutoBannerPreventSameCheckBox.IsChecked = b.PreventSameAdBackToBack;
    }

    /// <summary>
    /// Copies the controls into _autoBannerSettings, which is the same object as
    /// _settings.AutoBannerOverlay; each ToInt call is given a per-field default: 90, 420 and 60
    /// seconds, then EngineLayers.AutoBanner.
    /// </summary>
    private void ReadAutoBannerSettingsFromUi()
    {
        var b = _autoBannerSettings;
        b.Enabled = AutoBannerEnabledCheckBox.IsChecked == true;
        b.BannerFolder = AutoBannerFolderTextBox.Text.Trim();
        b.FirstDelaySeconds = ToInt(AutoBannerFirstDelayTextBox.Text, 90);
        b.IntervalSeconds = ToInt(AutoBannerIntervalTextBox.Text, 420);
        b.MinRemainingSeconds = ToInt(AutoBannerMinRemainingTextBox.Text, 60);
        b.Layer = ToInt(AutoBannerLayerTextBox.Text, EngineLayers.AutoBanner);
        b.RandomPlay = AutoBannerRandomPlayCheckBox.IsChecked == true;
        b.PreventSameAdBackToBack = AutoBannerPreventSameCheckBox.IsChecked == true;
        // Only ticked categories are kept, stored by name.
        b.EnabledCategories = _autoBannerCategoryItems.Where(x => x.IsEnabled).Select(x => x.Name).ToList();
    }

    private void SelectAutoBannerFolderButton_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = Ceviri.T("Bant reklam klasörünü seçin"),
            UseDescriptionForTitle = true
        };
        // The text box changes only on OK; the folder reaches the settings when
        // ReadAutoBannerSettingsFromUi runs.
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            AutoBannerFolderTextBox.Text = dialog.SelectedPath;
    }

    private void AutoBannerLogsButton_Click(object sender, RoutedEventArgs e)
        => OpenFolderInExplorer(Path.Combine(AppPaths.LogsDirectory, "bant reklamları"));

    // ---------- Promo ----------
    private void LoadPromoOverlaySettingsToUi()
    {
        var p = _promoOverlaySettings;
        PromoEnabledCheckBox.IsChecked = p.Enabled;
        PromoBaseMovPathTextBox.Text = p.BaseMovPath ?? "";
        // The template list is filled with the stored template id passed in.
        LoadPromoTemplates(p.KjTemplateId);
        PromoBaseMovLayerTextBox.Text = p.BaseMovLayer.ToString();
        PromoHtmlLayerTextBox.Text = p.HtmlLayer.ToString();
        PromoRepeatAfterStartTextBox.Text = p.RepeatPromoAfterStartSeconds.ToString();
        PromoRepeatBeforeEndTextBox.Text = p.RepeatPromoBeforeEndSeconds.ToString();
        PromoUpNextBeforeEndTextBox.Text = p.UpNextBeforeEndSeconds.ToString();
        PromoInVideoFirstDelayTextBox.Text = p.InVideoPromoFirstDelaySeconds.ToString();
        PromoInVideoIntervalTextBox.Text = p.InVideoPromoIntervalSeconds.ToString();
        PromoMinRemainingTextBox.Text = p.MinRemainingSecondsForInVideoPromo.ToString();
        PromoInVideoUntilTimeTextBox.Text = p.InVideoPromoUntilTime ?? "";
        PromoDynamicTimeLabelCheckBox.IsChecked = p.UseDynamicPromoTimeLabel;
        PromoLookAheadHoursTextBox.Text = p.LookAheadHours.ToString();
        PromoCacheDeleteDaysTextBox.Text = p.CacheDeleteAfterDays.ToString();
        PromoPreventSameDayCheckBox.IsChecked = p.PreventSamePromoSameDay;
    }

    private void ReadPromoOverlaySettingsFromUi()
    {
        var p = _promoOverlaySettings;
        p.Enabled = PromoEnabledCheckBox.IsChecked == true;
        p.BaseMovPath = PromoBaseMovPathTextBox.Text.Trim();
        // With no template selected, PromoOverlaySettings.DefaultKjTemplateId is stored.
        p.KjTemplateId = PromoTemplateComboBox.SelectedValue as string ?? PromoOverlaySettings.DefaultKjTemplateId;
        p.BaseMovLayer = ToInt(PromoBaseMovLayerTextBox.Text, EngineLayers.PromoMov);
        p.HtmlLayer = ToInt(PromoHtmlLayerTextBox.Text, EngineLayers.PromoHtml);
        p.RepeatPromoAfterStartSeconds = ToInt(PromoRepeatAfterStartTextBox.Text, 30);
        p.RepeatPromoBeforeEndSeconds = ToInt(PromoRepeatBeforeEndTextBox.Text, 30);
        p.UpNextBeforeEndSeconds = ToInt(PromoUpNextBeforeEndTextBox.Text, 20);
        p.InVideoPromoFirstDelaySeconds = ToInt(PromoInVideoFirstDelayTextBox.Text, 180);
        p.InVideoPromoIntervalSeconds = ToInt(PromoInVideoIntervalTextBox.Text, 600);
        p.MinRemainingSecondsForInVideoPromo = ToInt(PromoMinRemainingTextBox.Text, 90);
        p.InVideoPromoUntilTime = PromoInVideoUntilTimeTextBox.Text.Trim();
        p.UseDynamicPromoTimeLabel = PromoDynamicTimeLabelCheckBox.IsChecked == true;
        p.LookAheadHours = ToInt(PromoLookAheadHoursTextBox.Text, 24);
        p.CacheDeleteAfterDays = ToInt(PromoCacheDeleteDaysTextBox.Text, 7);
        p.PreventSamePromoSameDay = PromoPreventSameDayCheckBox.IsChecked == true;
        // Two separate check lists supply the on-air and the in-video category names; only ticked
        // names are stored.
        p.EnabledOnAirCategories = _promoOnAirCategoryItems.Where(x => x.IsEnabled).Select(x => x.Name).ToList();
        p.InVideoPromoCategories = _promoInVideoCategoryItems.Where(x => x.IsEnabled).Select(x => x.Name).ToList();
    }

    private void ClearPromoBaseMovButton_Click(object sender, RoutedEventArgs e) => PromoBaseMovPathTextBox.Text = "";

    private void PromoLogsButton_Click(object sender, RoutedEventArgs e)
        => OpenFolderInExplorer(Path.Combine(AppPaths.LogsDirectory, "promolar"));

    // ---------- Uzak yayın akışı (API) ----------
    private static string RemoteScheduleLogFolder => Path.Combine(AppPaths.LogsDirectory, "web-yayin-akisi");

    private void LoadRemoteScheduleSyncSettingsToUi()
    {
        // The section is created when missing, so the controls always have an object to read from
        // and the read method has one to write into.
        var r = _settings.RemoteScheduleSync ??= new RemoteScheduleSyncSettings();
        RemoteScheduleEnabledCheckBox.IsChecked = r.Enabled;
        RemoteScheduleApiUrlTextBox.Text = r.ApiUrl ?? "";
        // The token is shown in a PasswordBox and read back from its Password property.
        RemoteScheduleApiTokenPasswordBox.Password = r.ApiToken ?? "";
        RemoteScheduleApiTimeoutTextBox.Text = r.ApiTimeoutSeconds.ToString();
        RemoteScheduleChannelNameTextBox.Text = r.ChannelName ?? "";
        RemoteScheduleDelayTextBox.Text = r.SyncDelaySeconds.ToString();
        RemoteScheduleDaysAheadTextBox.Text = r.SendDaysAhead.ToString();
    }

    private void ReadRemoteScheduleSyncSettingsFromUi()
    {
        var r = _settings.RemoteScheduleSync ??= new RemoteScheduleSyncSettings();
        r.Enabled = RemoteScheduleEnabledCheckBox.IsChecked == true;
        r.ApiUrl = RemoteScheduleApiUrlTextBox.Text.Trim();
        r.ApiToken = RemoteScheduleApiTokenPasswordBox.Password;
        r.ApiTimeoutSeconds = ToInt(RemoteScheduleApiTimeoutTextBox.Text, 15);
        r.ChannelName = RemoteScheduleChannelNameTextBox.Text.Trim();
        r.SyncDelaySeconds = ToInt(RemoteScheduleDelayTextBox.Text, 10);
        r.SendDaysAhead = ToInt(RemoteScheduleDaysAheadTextBox.Text, 7);
    }

    private async void RemoteScheduleApiTestConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        // The test uses the values on screen rather than the saved ones, and writes nothing to
        // disk.
        ReadRemoteScheduleSyncSettingsFromUi();
        try
        {
            await new RemoteScheduleSyncService().TestConnectionAsync(_settings.RemoteScheduleSync);
            AppMessageBox.Show("API bağlantısı başarılı.", "Uzak Yayın Akışı", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("API bağlantı testi başarısız:\n\n" + ex.Message, "Uzak Yayın Akışı", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void RemoteScheduleApiSendNowButton_Click(object sender, RoutedEventArgs e)
    {
        // The main window sends with the settings in the file, so only this section is saved first.
        ReadRemoteScheduleSyncSettingsFromUi();
        try
        {
            // Only RemoteScheduleSync is replaced in the stored file; other unsaved edits in this
            // window stay in memory.
            var remote = _settings.RemoteScheduleSync;
            await _settingsService.UpdateAsync(s => s.RemoteScheduleSync = remote);
            // Set before the send, so the main window reloads even if the send fails or the window
            // is later cancelled.
            WroteToDisk = true;
            // The handler is awaited, so its failures land in the catch below; with no handler,
            // the section is still saved.
            if (RemoteScheduleSendNowRequested != null)
                await RemoteScheduleSendNowRequested();
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Uzak yayın akışı gönderilemedi.");
            AppMessageBox.Show("Yayın akışı gönderilemedi:\n\n" + ex.Message, "Uzak Yayın Akışı", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RemoteScheduleOpenLogsButton_Click(object sender, RoutedEventArgs e) => OpenFolderInExplorer(RemoteScheduleLogFolder);

    private void RemoteScheduleClearLogsButton_Click(object sender, RoutedEventArgs e)
    {
        if (AppMessageBox.Show("Uzak yayın akışı kayıtları silinsin mi?", "Uzak Yayın Akışı",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Counts the files deleted so far; if one deletion throws, the earlier files stay deleted
        // and only the error is shown.
        var deleted = 0;
        try
        {
            if (Directory.Exists(RemoteScheduleLogFolder))
            {
                // Only *.log files directly in the folder are removed; a missing folder reports 0.
                foreach (var file in Directory.EnumerateFiles(RemoteScheduleLogFolder, "*.log"))
                {
                    File.Delete(file);
                    deleted++;
                }
            }
            AppMessageBox.Show($"{deleted} kayıt dosyası silindi.", "Uzak Yayın Akışı");
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("Kayıtlar silinemedi:\n\n" + ex.Message, "Uzak Yayın Akışı", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ---------- Güncelleme ----------
    private async Task DownloadFoundUpdateAsync()
    {
        // Same licence rule as the main window's automatic download.
        if (!Lisans.GuncellemeHakkiVar)
        {
            AppMessageBox.Show("Lisansınızın güncelleme hakkı bulunmuyor.", "Güncelleme", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The version shown comes from the last update check, and is left empty when there is no
        // check result.
        var window = new UpdateDownloadWindow(_updateService, _lastUpdateCheckResult?.NewVersion ?? "") { Owner = this };
        window.ShowDialog();
        // After the dialog closes, however it ended, the download button is hidden and the
        // pending-update status is refreshed.
        DownloadUpdateButton.Visibility = Visibility.Collapsed;
        RefreshPendingUpdateStatus();

        // Only the install-now choice hands over to the main window; any other choice leaves this
        // window open.
        if (window.SelectedAction == UpdateDownloadWindowAction.InstallNow)
            RequestInstallPendingUpdate();
    }

    private void InstallPendingUpdateButton_Click(object sender, RoutedEventArgs e) => RequestInstallPendingUpdate();

    private void RequestInstallPendingUpdate()
    {
        // The event is raised while this window is still open, and the window closes afterwards.
        InstallPendingUpdateRequested?.Invoke(this, EventArgs.Empty);
        Close();
    }
}
