using System.Windows;
using System.Windows.Controls;

namespace LanviTec.App;

public partial class GlobalSettingsWindow : Window
{
    // Başlık çubuğu
    internal Border CustomTitleBar = new();
    /// <summary>
    /// These fields are created when the window is constructed, before InitializeComponent runs, so
    /// handlers and loading code never find them null. InitializeComponent adds no click handlers
    /// for the three title buttons.
    /// </summary>
    internal Button TitleMinimizeButton = new();
    internal Button TitleMaximizeButton = new();
    internal Button TitleCloseButton = new();

    // Medya klasörleri ve tarama
    internal TextBox MediaFolderTextBox = new();
    /// <summary>
    /// Each control here is added to the visual tree exactly once. A WPF element can have only one
    /// parent, so adding the same instance a second time throws.
    /// </summary>
    internal ListBox MediaRootFoldersListBox = new();
    internal CheckBox MediaAutoScanCheckBox = new();
    internal TextBox MediaAutoScanTimeTextBox = new();
    internal TextBlock MediaAutoScanLastText = new();
    internal ProgressBar ScanProgressBar = new();
    internal TextBlock StatusTextBlock = new();

    // Kategoriler
    internal DataGrid CategoryDataGrid = new();
    internal TextBlock CategoryFormTitleText = new();
    internal Button CategoryFormNewButton = new();
    internal TextBox CategoryFormNameTextBox = new();
    internal Button CategoryFormColorButton = new();
    internal TextBlock CategoryFormColorText = new();
    internal Button CategoryFormSaveButton = new();
    internal TextBlock CategoryFormHintText = new();
    internal TextBox CategoryFolderTextBox = new();

    // Çıkış kartları / NDI / tam ekran
    internal ComboBox ExternalDecklinkComboBox = new();
    internal TextBlock ExternalCardInfoText = new();
    internal ComboBox ExternalKeyerComboBox = new();
    internal CheckBox ExternalEmbeddedAudioCheckBox = new();
    internal CheckBox ExternalVancCheckBox = new();
    internal CheckBox ExternalLowLatencyCheckBox = new();
    internal StackPanel ExternalExtraPortsPanel = new();
    internal ComboBox ExternalFormatComboBox = new();
    internal TextBox NdiOutputNameTextBox = new();
    internal CheckBox NdiAllowFieldsCheckBox = new();
    internal CheckBox NdiVirtualCameraCheckBox = new();
    internal ComboBox FullscreenMonitorComboBox = new();
    internal TextBlock FullscreenMonitorInfoText = new();

    // Güvenlik (filler, watchdog, alarm, canlı failover)
    internal TextBox SafetyFillerPathTextBox = new();
    internal CheckBox SafetyAutoSkipCheckBox = new();
    internal CheckBox SafetyWatchdogCheckBox = new();
    internal CheckBox SafetyNetworkFillerCheckBox = new();
    internal TextBox SafetyNetworkConfirmChecksTextBox = new();
    /// <summary>
    /// None of these radio buttons set a GroupName, and WPF then groups radio buttons by their
    /// parent panel. Mutual exclusion here depends on which panel they end up in. Moving them into
    /// separate panels or setting GroupName changes which options exclude each other.
    /// </summary>
    internal RadioButton SafetyResumeFromLastFrameRadio = new();
    internal RadioButton SafetyResumeByScheduleRadio = new();
    internal CheckBox SafetyHealthMonitorCheckBox = new();
    internal TextBox SafetyBlackAlarmSecondsTextBox = new();
    internal TextBox SafetyFreezeAlarmSecondsTextBox = new();
    internal TextBox SafetySilenceAlarmSecondsTextBox = new();
    internal CheckBox SafetyLiveFailoverCheckBox = new();
    internal CheckBox SafetyLiveAutoReturnCheckBox = new();
    internal TextBox SafetyLiveFailoverSecondsTextBox = new();
    internal TextBox SafetyLiveReturnSecondsTextBox = new();

    // Ses (loudness, limiter, spiker, ducking)
    internal CheckBox LoudnessNormalizeCheckBox = new();
    internal ComboBox LoudnessTargetComboBox = new();
    internal TextBox LoudnessMaxTruePeakTextBox = new();
    internal CheckBox LimiterEnabledCheckBox = new();
    internal TextBox LimiterCeilingTextBox = new();
    internal ComboBox AnnouncerDeviceComboBox = new();
    internal Button AnnouncerListButton = new();
    internal TextBox AnnouncerGainTextBox = new();
    internal CheckBox DuckEnabledCheckBox = new();
    internal TextBox DuckDepthTextBox = new();
    internal TextBox DuckThresholdTextBox = new();
    internal TextBox DuckReleaseTextBox = new();

    // RTÜK kaydı
    internal ComboBox RtukCodecComboBox = new();
    internal ComboBox RtukResolutionComboBox = new();
    internal TextBox RtukBitrateTextBox = new();
    internal TextBox RtukSegmentTextBox = new();
    internal TextBox RtukFileNameTextBox = new();
    internal TextBox RtukFolderTextBox = new();
    internal CheckBox RtukAlwaysOnCheckBox = new();
    internal CheckBox RtukDateSubfoldersCheckBox = new();
    internal CheckBox RtukRetentionCheckBox = new();
    internal TextBox RtukRetentionDaysTextBox = new();
    internal TextBox RtukMinFreeGbTextBox = new();

    // Multicorder
    internal CheckBox MulticorderProgramCheckBox = new();
    internal CheckBox MulticorderCleanProgramCheckBox = new();
    internal CheckBox MulticorderCameraCheckBox = new();
    internal CheckBox MulticorderNdiCheckBox = new();
    internal TextBox MulticorderBitrateTextBox = new();
    internal CheckBox MulticorderHalfFrameRateCheckBox = new();
    internal TextBox MulticorderFolderTextBox = new();

    // Yayın akışı (stream)
    internal ComboBox StreamCodecComboBox = new();
    internal ComboBox StreamResolutionComboBox = new();
    internal TextBox StreamBitrateTextBox = new();
    internal TextBox RtmpUrlTextBox = new();
    /// <summary>
    /// A PasswordBox's Password is not a dependency property and cannot be data-bound. It has to be
    /// read and written directly in code.
    /// </summary>
    internal PasswordBox StreamKeyPasswordBox = new();
    internal CheckBox StreamWatchdogCheckBox = new();
    internal TextBox StreamCheckUrlTextBox = new();
    internal TextBox StreamRestartDelayTextBox = new();
    internal TextBox StreamCheckIntervalTextBox = new();
    /// <summary>
    /// This ItemsControl pairs with StreamExtraTargetsEmptyText below. Both are placed next to each
    /// other, so the empty-state text can be shown or hidden against the item count.
    /// </summary>
    internal ItemsControl StreamExtraTargetsItemsControl = new();
    internal TextBlock StreamExtraTargetsEmptyText = new();

    // İÇERİK (Logo + Metin)
    internal TextBox LiveLogoPathTextBox = new();
    internal Image LiveLogoPreviewImage = new();
    internal ComboBox NewsTickerTemplateComboBox = new();
    internal StackPanel NewsTickerSelvabexPanel = new();
    internal TextBox NormalLogoPathTextBox = new();
    internal TextBox ReklamLogoPathTextBox = new();
    internal TextBox LogoLayerTextBox = new();
    internal TextBox LogoFadeFramesTextBox = new();
    /// <summary>
    /// MediaElement previews begin playback only when the source and the preview buttons' handlers
    /// drive them. Nothing here sets a source.
    /// </summary>
    internal MediaElement NormalLogoPreview = new();
    internal MediaElement ReklamLogoPreview = new();

    // BANNER tab kontrolleri
    internal CheckBox AutoBannerEnabledCheckBox = new();
    internal TextBox AutoBannerFolderTextBox = new();
    internal TextBox AutoBannerFirstDelayTextBox = new();
    internal TextBox AutoBannerIntervalTextBox = new();
    internal TextBox AutoBannerMinRemainingTextBox = new();
    internal TextBox AutoBannerLayerTextBox = new();
    internal CheckBox AutoBannerRandomPlayCheckBox = new();
    internal CheckBox AutoBannerPreventSameCheckBox = new();
    internal ListBox AutoBannerCategoriesListBox = new();

    // PROMOSYON tab kontrolleri
    internal CheckBox PromoEnabledCheckBox = new();
    internal TextBox PromoBaseMovPathTextBox = new();
    internal ComboBox PromoTemplateComboBox = new();
    internal TextBox PromoBaseMovLayerTextBox = new();
    internal TextBox PromoHtmlLayerTextBox = new();
    internal TextBox PromoRepeatAfterStartTextBox = new();
    internal TextBox PromoRepeatBeforeEndTextBox = new();
    internal TextBox PromoUpNextBeforeEndTextBox = new();
    internal TextBox PromoInVideoFirstDelayTextBox = new();
    internal TextBox PromoInVideoIntervalTextBox = new();
    internal TextBox PromoMinRemainingTextBox = new();
    internal TextBox PromoInVideoUntilTimeTextBox = new();
    internal CheckBox PromoDynamicTimeLabelCheckBox = new();
    internal TextBox PromoLookAheadHoursTextBox = new();
    internal TextBox PromoCacheDeleteDaysTextBox = new();
    internal CheckBox PromoPreventSameDayCheckBox = new();
    internal ListBox PromoOnAirCategoriesListBox = new();
    internal ListBox PromoInVideoCategoriesListBox = new();

    // Uzak yayın akışı (API)
    internal CheckBox RemoteScheduleEnabledCheckBox = new();
    internal Border RemoteScheduleApiSettingsBorder = new();
    internal TextBox RemoteScheduleApiUrlTextBox = new();
    /// <summary>
    /// This is a PasswordBox for the same reason as the stream key: the token is read through the
    /// Password property rather than a binding.
    /// </summary>
    internal PasswordBox RemoteScheduleApiTokenPasswordBox = new();
    internal TextBox RemoteScheduleApiTimeoutTextBox = new();
    internal TextBox RemoteScheduleChannelNameTextBox = new();
    internal TextBox RemoteScheduleDelayTextBox = new();
    internal TextBox RemoteScheduleDaysAheadTextBox = new();

    // Web sunucu
    internal CheckBox WebServerEnabledCheckBox = new();
    internal CheckBox WebServerOnlyLocalCheckBox = new();
    internal TextBox WebServerPortTextBox = new();

    // Arayüz
    internal CheckBox UiShowMillisecondsCheckBox = new();
    /// <summary>
    /// ValueChanged is wired for all three sliders before they are added. A slider's Value is
    /// coerced into its Minimum to Maximum range, so setting ranges or initial values from code can
    /// raise the handler. The label TextBlocks already exist, so the handlers can update them
    /// safely at that point.
    /// </summary>
    internal Slider UiMainFontScaleSlider = new();
    internal TextBlock UiMainFontScaleText = new();
    internal Slider UiMediaCardScaleSlider = new();
    internal TextBlock UiMediaCardScaleText = new();
    internal Slider UiPlaylistRowHeightSlider = new();
    internal TextBlock UiPlaylistRowHeightText = new();
    internal CheckBox UiCompactModeCheckBox = new();
    internal TextBox UiMonitorAudioDelayTextBox = new();
    internal ComboBox DilComboBox = new();

    // Altyazı ve konuşma
    internal ComboBox SubtitleModeComboBox = new();
    internal CheckBox SubtitleAutoFindCheckBox = new();
    internal CheckBox SubtitleCea608CheckBox = new();
    internal CheckBox SubtitleTeletextCheckBox = new();
    internal TextBox SubtitleTeletextPageTextBox = new();
    internal ComboBox SubtitleNationalComboBox = new();
    internal TextBox SubtitleFontSizeTextBox = new();
    internal TextBox SubtitleBottomTextBox = new();
    internal CheckBox SpeechCaptionsCheckBox = new();
    internal ComboBox SpeechCaptionLangComboBox = new();
    internal CheckBox SpeechDubCheckBox = new();
    internal ComboBox SpeechDubLangComboBox = new();
    internal ComboBox SpeechVoiceComboBox = new();
    internal TextBox SpeechDuckTextBox = new();

    // Akıllı semboller
    internal CheckBox SmartSymbolsEnabledCheckBox = new();
    internal TextBox SmartSymbolsFolderTextBox = new();
    internal TextBox SmartSymbolsStartTextBox = new();
    internal TextBox SmartSymbolsReturnTextBox = new();
    internal TextBox SmartSymbolsLayerTextBox = new();
    internal ComboBox SmartSymbolsPositionComboBox = new();

    // Yedeklilik (redundancy)
    internal RadioButton RedRoleNoneRadio = new();
    internal RadioButton RedRoleMainRadio = new();
    internal RadioButton RedRoleBackupRadio = new();
    internal TextBox RedMainAddressTextBox = new();
    internal TextBox RedPortTextBox = new();
    internal TextBox RedKeyTextBox = new();
    internal TextBox RedTakeoverTextBox = new();
    internal TextBox RedDriftTextBox = new();
    internal CheckBox RedMirrorOverlaysCheckBox = new();

    // Lisans, yedek, güncelleme
    internal ContentControl LisansAlani = new();
    internal TextBlock BackupStatusText = new();
    internal TextBlock CurrentVersionText = new();
    internal TextBlock LastUpdateCheckText = new();
    internal TextBlock UpdateStatusText = new();
    internal TextBlock ReleaseNotesTitleText = new();
    internal TextBox UpdateReleaseNotesTextBox = new();
    /// <summary>
    /// The update buttons below have their Click handlers attached directly to these fields, not
    /// through ClickButton. That way the buttons can be enabled, disabled or relabelled later by
    /// name.
    /// </summary>
    internal CheckBox AutoCheckUpdatesCheckBox = new();
    internal CheckBox AutoDownloadUpdatesCheckBox = new();
    internal ProgressBar UpdateDownloadProgressBar = new();
    internal Button CheckUpdatesNowButton = new();
    internal Button DownloadUpdateButton = new();
    /// <summary>
    /// Every page section is stacked into one StackPanel inside a ScrollViewer. The control order
    /// in InitializeComponent is the on-screen order from top to bottom.
    /// </summary>
    internal Button InstallPendingUpdateButton = new();

    // Kontroller sayfadaki sırasıyla yerleştirilir, olaylar ilgili handler'lara bağlanır.
    private void InitializeComponent()
    {
        var root = new StackPanel();
        void Add(UIElement element) => root.Children.Add(element);
        static Button ClickButton(RoutedEventHandler click)
        {
            var button = new Button();
            button.Click += click;
            return button;
        }

        var titleButtons = new StackPanel { Orientation = Orientation.Horizontal };
        titleButtons.Children.Add(TitleMinimizeButton);
        titleButtons.Children.Add(TitleMaximizeButton);
        titleButtons.Children.Add(TitleCloseButton);
        CustomTitleBar.Child = titleButtons;
        Add(CustomTitleBar);

        Add(MediaFolderTextBox);
        Add(ClickButton(SelectFolderButton_Click));
        Add(ClickButton(AddMediaRootFolderButton_Click));
        Add(MediaRootFoldersListBox);
        Add(ClickButton(RemoveMediaRootFolderButton_Click));
        Add(ClickButton(StartScanButton_Click));
        Add(MediaAutoScanCheckBox);
        Add(MediaAutoScanTimeTextBox);
        Add(MediaAutoScanLastText);
        Add(ScanProgressBar);
        Add(StatusTextBlock);

        CategoryDataGrid.SelectionChanged += CategoryDataGrid_SelectionChanged;
        Add(CategoryDataGrid);
        Add(CategoryFormTitleText);
        CategoryFormNewButton.Click += CategoryFormNewButton_Click;
        Add(CategoryFormNewButton);
        Add(CategoryFormNameTextBox);
        CategoryFormColorButton.Click += CategoryFormColorButton_Click;
        Add(CategoryFormColorButton);
        Add(CategoryFormColorText);
        CategoryFormSaveButton.Click += CategoryFormSaveButton_Click;
        Add(CategoryFormSaveButton);
        Add(CategoryFormHintText);
        Add(CategoryFolderTextBox);
        Add(ClickButton(SelectCategoryFolderButton_Click));
        Add(ClickButton(AssignFolderToCategoryButton_Click));

        Add(ClickButton(RefreshOutputCardsButton_Click));
        ExternalDecklinkComboBox.SelectionChanged += ExternalDecklinkComboBox_SelectionChanged;
        Add(ExternalDecklinkComboBox);
        Add(ExternalCardInfoText);
        Add(ExternalKeyerComboBox);
        Add(ExternalEmbeddedAudioCheckBox);
        Add(ExternalVancCheckBox);
        Add(ExternalLowLatencyCheckBox);
        Add(ExternalExtraPortsPanel);
        Add(ExternalFormatComboBox);
        Add(NdiOutputNameTextBox);
        Add(NdiAllowFieldsCheckBox);
        Add(NdiVirtualCameraCheckBox);
        Add(FullscreenMonitorComboBox);
        Add(FullscreenMonitorInfoText);

        Add(SafetyFillerPathTextBox);
        Add(ClickButton(SelectSafetyFillerFileButton_Click));
        Add(ClickButton(SelectSafetyFillerFolderButton_Click));
        Add(ClickButton(ClearSafetyFillerButton_Click));
        Add(SafetyAutoSkipCheckBox);
        Add(SafetyWatchdogCheckBox);
        Add(SafetyNetworkFillerCheckBox);
        Add(SafetyNetworkConfirmChecksTextBox);
        Add(SafetyResumeFromLastFrameRadio);
        Add(SafetyResumeByScheduleRadio);
        Add(SafetyHealthMonitorCheckBox);
        Add(SafetyBlackAlarmSecondsTextBox);
        Add(SafetyFreezeAlarmSecondsTextBox);
        Add(SafetySilenceAlarmSecondsTextBox);
        Add(SafetyLiveFailoverCheckBox);
        Add(SafetyLiveAutoReturnCheckBox);
        Add(SafetyLiveFailoverSecondsTextBox);
        Add(SafetyLiveReturnSecondsTextBox);
        Add(ClickButton(OpenAsRunLogFolderButton_Click));
        Add(ClickButton(OpenAppLogFolderButton_Click));

        Add(LoudnessNormalizeCheckBox);
        Add(LoudnessTargetComboBox);
        Add(LoudnessMaxTruePeakTextBox);
        Add(LimiterEnabledCheckBox);
        Add(LimiterCeilingTextBox);
        Add(AnnouncerDeviceComboBox);
        AnnouncerListButton.Click += AnnouncerListButton_Click;
        Add(AnnouncerListButton);
        Add(AnnouncerGainTextBox);
        Add(DuckEnabledCheckBox);
        Add(DuckDepthTextBox);
        Add(DuckThresholdTextBox);
        Add(DuckReleaseTextBox);

        Add(RtukCodecComboBox);
        Add(RtukResolutionComboBox);
        Add(RtukBitrateTextBox);
        Add(RtukSegmentTextBox);
        Add(RtukFileNameTextBox);
        Add(RtukFolderTextBox);
        Add(ClickButton(SelectRtukFolderButton_Click));
        Add(RtukAlwaysOnCheckBox);
        Add(RtukDateSubfoldersCheckBox);
        Add(RtukRetentionCheckBox);
        Add(RtukRetentionDaysTextBox);
        Add(RtukMinFreeGbTextBox);

        Add(MulticorderProgramCheckBox);
        Add(MulticorderCleanProgramCheckBox);
        Add(MulticorderCameraCheckBox);
        Add(MulticorderNdiCheckBox);
        Add(MulticorderBitrateTextBox);
        Add(MulticorderHalfFrameRateCheckBox);
        Add(MulticorderFolderTextBox);
        Add(ClickButton(SelectMulticorderFolderButton_Click));

        Add(StreamCodecComboBox);
        Add(StreamResolutionComboBox);
        Add(StreamBitrateTextBox);
        Add(RtmpUrlTextBox);
        Add(StreamKeyPasswordBox);
        Add(StreamWatchdogCheckBox);
        Add(StreamCheckUrlTextBox);
        Add(StreamRestartDelayTextBox);
        Add(StreamCheckIntervalTextBox);
        Add(StreamExtraTargetsItemsControl);
        Add(StreamExtraTargetsEmptyText);
        Add(ClickButton(AddStreamExtraTargetButton_Click));

        Add(LiveLogoPathTextBox);
        Add(ClickButton(SelectLiveLogoButton_Click));
        Add(LiveLogoPreviewImage);
        Add(NewsTickerTemplateComboBox);
        Add(ClickButton(RefreshNewsTickerTemplatesButton_Click));
        Add(NewsTickerSelvabexPanel);
        Add(ClickButton(OpenNewsTickerEditorButton_Click));
        Add(NormalLogoPathTextBox);
        Add(ClickButton(SelectNormalLogoButton_Click));
        Add(ReklamLogoPathTextBox);
        Add(ClickButton(SelectReklamLogoButton_Click));
        Add(LogoLayerTextBox);
        Add(LogoFadeFramesTextBox);
        Add(NormalLogoPreview);
        Add(ClickButton(PreviewNormalLogoButton_Click));
        Add(ReklamLogoPreview);
        Add(ClickButton(PreviewReklamLogoButton_Click));

        Add(AutoBannerEnabledCheckBox);
        Add(AutoBannerFolderTextBox);
        Add(ClickButton(SelectAutoBannerFolderButton_Click));
        Add(AutoBannerFirstDelayTextBox);
        Add(AutoBannerIntervalTextBox);
        Add(AutoBannerMinRemainingTextBox);
        Add(AutoBannerLayerTextBox);
        Add(AutoBannerRandomPlayCheckBox);
        Add(AutoBannerPreventSameCheckBox);
        Add(ClickButton(AutoBannerLogsButton_Click));
        Add(AutoBannerCategoriesListBox);

        Add(PromoEnabledCheckBox);
        Add(PromoBaseMovPathTextBox);
        Add(ClickButton(SelectPromoBaseMovButton_Click));
        Add(ClickButton(ClearPromoBaseMovButton_Click));
        Add(PromoTemplateComboBox);
        Add(ClickButton(RefreshPromoTemplatesButton_Click));
        Add(PromoBaseMovLayerTextBox);
        Add(PromoHtmlLayerTextBox);
        Add(ClickButton(PromoLogsButton_Click));
        Add(PromoRepeatAfterStartTextBox);
        Add(PromoRepeatBeforeEndTextBox);
        Add(PromoUpNextBeforeEndTextBox);
        Add(PromoInVideoFirstDelayTextBox);
        Add(PromoInVideoIntervalTextBox);
        Add(PromoMinRemainingTextBox);
        Add(PromoInVideoUntilTimeTextBox);
        Add(PromoDynamicTimeLabelCheckBox);
        Add(PromoLookAheadHoursTextBox);
        Add(PromoCacheDeleteDaysTextBox);
        Add(PromoPreventSameDayCheckBox);
        Add(PromoOnAirCategoriesListBox);
        Add(PromoInVideoCategoriesListBox);

        Add(RemoteScheduleEnabledCheckBox);
        Add(RemoteScheduleApiSettingsBorder);
        Add(RemoteScheduleApiUrlTextBox);
        Add(RemoteScheduleApiTokenPasswordBox);
        Add(RemoteScheduleApiTimeoutTextBox);
        Add(RemoteScheduleChannelNameTextBox);
        Add(RemoteScheduleDelayTextBox);
        Add(RemoteScheduleDaysAheadTextBox);
        Add(ClickButton(RemoteScheduleApiTestConnectionButton_Click));
        Add(ClickButton(RemoteScheduleApiSendNowButton_Click));
        Add(ClickButton(RemoteScheduleOpenLogsButton_Click));
        Add(ClickButton(RemoteScheduleClearLogsButton_Click));

        Add(WebServerEnabledCheckBox);
        Add(WebServerOnlyLocalCheckBox);
        Add(WebServerPortTextBox);

        Add(UiShowMillisecondsCheckBox);
        UiMainFontScaleSlider.ValueChanged += UiMainFontScaleSlider_ValueChanged;
        Add(UiMainFontScaleSlider);
        Add(UiMainFontScaleText);
        UiMediaCardScaleSlider.ValueChanged += UiMediaCardScaleSlider_ValueChanged;
        Add(UiMediaCardScaleSlider);
        Add(UiMediaCardScaleText);
        UiPlaylistRowHeightSlider.ValueChanged += UiPlaylistRowHeightSlider_ValueChanged;
        Add(UiPlaylistRowHeightSlider);
        Add(UiPlaylistRowHeightText);
        Add(UiCompactModeCheckBox);
        Add(UiMonitorAudioDelayTextBox);
        Add(DilComboBox);

        Add(SubtitleModeComboBox);
        Add(SubtitleAutoFindCheckBox);
        Add(SubtitleCea608CheckBox);
        Add(SubtitleTeletextCheckBox);
        Add(SubtitleTeletextPageTextBox);
        Add(SubtitleNationalComboBox);
        Add(SubtitleFontSizeTextBox);
        Add(SubtitleBottomTextBox);
        Add(SpeechCaptionsCheckBox);
        Add(SpeechCaptionLangComboBox);
        Add(SpeechDubCheckBox);
        Add(SpeechDubLangComboBox);
        Add(SpeechVoiceComboBox);
        Add(SpeechDuckTextBox);

        Add(SmartSymbolsEnabledCheckBox);
        Add(SmartSymbolsFolderTextBox);
        Add(SmartSymbolsStartTextBox);
        Add(SmartSymbolsReturnTextBox);
        Add(SmartSymbolsLayerTextBox);
        Add(SmartSymbolsPositionComboBox);

        Add(RedRoleNoneRadio);
        Add(RedRoleMainRadio);
        Add(RedRoleBackupRadio);
        Add(RedMainAddressTextBox);
        Add(RedPortTextBox);
        Add(RedKeyTextBox);
        Add(ClickButton(RedNewKeyButton_Click));
        Add(RedTakeoverTextBox);
        Add(RedDriftTextBox);
        Add(RedMirrorOverlaysCheckBox);

        Add(LisansAlani);
        Add(ClickButton(LisansPenceresiButton_Click));
        Add(ClickButton(OpenBackupPageButton_Click));
        Add(ClickButton(OpenBackupFolderButton_Click));
        Add(BackupStatusText);
        Add(ClickButton(OpenBackupPageButton_Click));

        Add(CurrentVersionText);
        Add(LastUpdateCheckText);
        Add(UpdateStatusText);
        Add(ReleaseNotesTitleText);
        Add(UpdateReleaseNotesTextBox);
        Add(AutoCheckUpdatesCheckBox);
        Add(AutoDownloadUpdatesCheckBox);
        Add(UpdateDownloadProgressBar);
        CheckUpdatesNowButton.Click += CheckUpdatesNowButton_Click;
        Add(CheckUpdatesNowButton);
        DownloadUpdateButton.Click += DownloadUpdateButton_Click;
        Add(DownloadUpdateButton);
        InstallPendingUpdateButton.Click += InstallPendingUpdateButton_Click;
        Add(InstallPendingUpdateButton);

        Add(ClickButton(SaveButton_Click));
        Add(ClickButton(CancelButton_Click));

        Content = new ScrollViewer { Content = root };
    }
}
