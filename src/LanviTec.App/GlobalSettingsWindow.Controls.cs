/*
 * Builds the settings window's whole control tree in code. Every control is a field created with
 * the object, and InitializeComponent stacks them in page order in one vertical StackPanel inside
 * a ScrollViewer. Along the way it wires Click, SelectionChanged and ValueChanged events to the
 * window's handler methods. Buttons that nothing else needs to reach are made inline by
 * ClickButton and stay linked to code only through their Click handler. Fixed choice lists are
 * filled by Fill, and three template builders supply the category grid's button cells, the
 * category check lists and the extra stream target rows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace LanviTec.App;

public partial class GlobalSettingsWindow : Window
{
    // Başlık çubuğu
    internal Border CustomTitleBar = new();
    /// <summary>
    /// InitializeComponent puts these three buttons in a horizontal row inside CustomTitleBar and
    /// attaches no Click handlers to them.
    /// </summary>
    internal Button TitleMinimizeButton = new();
    internal Button TitleMaximizeButton = new();
    internal Button TitleCloseButton = new();

    // Medya klasörleri ve tarama
    internal TextBox MediaFolderTextBox = new();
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
    /// <summary>
    /// SelectedValuePath is set to Tag, so SelectedValue yields the stored key, such as "external",
    /// rather than the label "Dış keyer (fill + key)".
    /// </summary>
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
    /// All controls share one parent panel, so each radio pair has its own GroupName; without it
    /// every radio button on the page would exclude every other.
    /// </summary>
    internal RadioButton SafetyResumeFromLastFrameRadio = new() { GroupName = "SafetyResume" };
    /// <summary>
    /// With the shared GroupName, at most one of the pair can be checked, and neither starts
    /// checked here.
    /// </summary>
    internal RadioButton SafetyResumeByScheduleRadio = new() { GroupName = "SafetyResume" };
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
    /// <summary>
    /// Each item's Tag holds the target as text, for example "-23", while the label adds the unit
    /// and standard.
    /// </summary>
    internal ComboBox LoudnessTargetComboBox = new();
    internal TextBox LoudnessMaxTruePeakTextBox = new();
    internal CheckBox LimiterEnabledCheckBox = new();
    internal TextBox LimiterCeilingTextBox = new();
    /// <summary>
    /// This combo is made editable in InitializeComponent, so its Text can hold a device name typed
    /// by hand that is not among its items.
    /// </summary>
    internal ComboBox AnnouncerDeviceComboBox = new();
    internal Button AnnouncerListButton = new();
    internal TextBox AnnouncerGainTextBox = new();
    internal CheckBox DuckEnabledCheckBox = new();
    internal TextBox DuckDepthTextBox = new();
    internal TextBox DuckThresholdTextBox = new();
    internal TextBox DuckReleaseTextBox = new();

    // RTÜK kaydı
    internal ComboBox RtukCodecComboBox = new();
    /// <summary>
    /// The codec and resolution combos here and in the stream section are filled from the same
    /// shared arrays, so both sections always offer identical choices.
    /// </summary>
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
    /// A PasswordBox offers no bindable Password, so the stream key has to be read and written
    /// through the Password property in code.
    /// </summary>
    internal PasswordBox StreamKeyPasswordBox = new();
    internal CheckBox StreamWatchdogCheckBox = new();
    internal TextBox StreamCheckUrlTextBox = new();
    internal TextBox StreamRestartDelayTextBox = new();
    internal TextBox StreamCheckIntervalTextBox = new();
    /// <summary>
    /// Rows come from StreamTargetTemplate, so each item needs Enabled, Name and Url properties for
    /// its bindings to resolve.
    /// </summary>
    internal ItemsControl StreamExtraTargetsItemsControl = new();
    internal TextBlock StreamExtraTargetsEmptyText = new();

    // İÇERİK (Logo + Metin)
    internal TextBox LiveLogoPathTextBox = new();
    internal Image LiveLogoPreviewImage = new();
    /// <summary>
    /// This combo is not filled here, and its SelectedValuePath is Id, so SelectedValue returns the
    /// Id property of whatever items are placed in it; PromoTemplateComboBox is set up the same
    /// way.
    /// </summary>
    internal ComboBox NewsTickerTemplateComboBox = new();
    internal StackPanel NewsTickerSelvabexPanel = new();
    internal TextBox NormalLogoPathTextBox = new();
    internal TextBox ReklamLogoPathTextBox = new();
    internal TextBox LogoLayerTextBox = new();
    internal TextBox LogoFadeFramesTextBox = new();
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
    /// <summary>
    /// Uses CheckListTemplate, so each item needs Name and IsEnabled, and ticking a row writes
    /// IsEnabled straight back to that item.
    /// </summary>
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
    /// <summary>
    /// Both promo category lists get their own CheckListTemplate instance, but they follow the same
    /// item contract as the banner list.
    /// </summary>
    internal ListBox PromoOnAirCategoriesListBox = new();
    internal ListBox PromoInVideoCategoriesListBox = new();

    // Uzak yayın akışı (API)
    internal CheckBox RemoteScheduleEnabledCheckBox = new();
    internal Border RemoteScheduleApiSettingsBorder = new();
    internal TextBox RemoteScheduleApiUrlTextBox = new();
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
    /// The ValueChanged handler is attached before Minimum becomes 0.8, so coercing the default
    /// Value of 0 up to 0.8 fires the handler while InitializeComponent is still running.
    /// </summary>
    internal Slider UiMainFontScaleSlider = new();
    internal TextBlock UiMainFontScaleText = new();
    internal Slider UiMediaCardScaleSlider = new();
    internal TextBlock UiMediaCardScaleText = new();
    /// <summary>
    /// The tuple assigns Maximum 72 before Minimum 36, and raising Minimum then coerces Value from
    /// 0 to 36, which fires the handler during construction as well.
    /// </summary>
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
    /// <summary>
    /// Tags are plain ASCII keys such as "sag-alt", while the labels carry the Turkish letters.
    /// </summary>
    internal ComboBox SmartSymbolsPositionComboBox = new();

    // Yedeklilik (redundancy)
    internal RadioButton RedRoleNoneRadio = new() { GroupName = "RedRole" };
    /// <summary>
    /// All three role radios share GroupName "RedRole", so at most one role is checked, and none
    /// starts checked here.
    /// </summary>
    internal RadioButton RedRoleMainRadio = new() { GroupName = "RedRole" };
    internal RadioButton RedRoleBackupRadio = new() { GroupName = "RedRole" };
    internal TextBox RedMainAddressTextBox = new();
    internal TextBox RedPortTextBox = new();
    internal TextBox RedKeyTextBox = new();
    internal TextBox RedTakeoverTextBox = new();
    internal TextBox RedDriftTextBox = new();
    internal CheckBox RedMirrorOverlaysCheckBox = new();

    // Lisans, yedek, güncelleme
    internal ContentControl LisansAlani = new();
    /// <summary>
    /// Update buttons are kept as fields, unlike the inline ClickButton ones, so other code can
    /// reach them, for example to change their state during a check or download.
    /// </summary>
    internal TextBlock BackupStatusText = new();
    internal TextBlock CurrentVersionText = new();
    internal TextBlock LastUpdateCheckText = new();
    internal TextBlock UpdateStatusText = new();
    internal TextBlock ReleaseNotesTitleText = new();
    internal TextBox UpdateReleaseNotesTextBox = new();
    internal CheckBox AutoCheckUpdatesCheckBox = new();
    internal CheckBox AutoDownloadUpdatesCheckBox = new();
    internal ProgressBar UpdateDownloadProgressBar = new();
    internal Button CheckUpdatesNowButton = new();
    internal Button DownloadUpdateButton = new();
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
        CategoryDataGrid.Columns.Add(ButtonColumn("Renk", PickCategoryColorButton_Click));
        CategoryDataGrid.Columns.Add(ButtonColumn("Sil", DeleteCategoryButton_Click));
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
        ExternalKeyerComboBox.SelectedValuePath = "Tag";
        Fill(ExternalKeyerComboBox, ("default", "Kanal varsayılanı"), ("internal", "İç keyer"), ("external", "Dış keyer (fill + key)"), ("disabled", "Keyer kapalı"));
        Add(ExternalKeyerComboBox);
        Add(ExternalEmbeddedAudioCheckBox);
        Add(ExternalVancCheckBox);
        Add(ExternalLowLatencyCheckBox);
        Add(ExternalExtraPortsPanel);
        Fill(ExternalFormatComboBox, ("1080i5000", "1080i5000"), ("1080p5000", "1080p5000"), ("1080p2500", "1080p2500"), ("720p5000", "720p5000"));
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
        Fill(LoudnessTargetComboBox, ("-23", "-23 LUFS (EBU R128)"), ("-24", "-24 LUFS (ATSC A/85)"), ("-16", "-16 LUFS"), ("-14", "-14 LUFS"));
        Add(LoudnessTargetComboBox);
        Add(LoudnessMaxTruePeakTextBox);
        Add(LimiterEnabledCheckBox);
        Add(LimiterCeilingTextBox);
        AnnouncerDeviceComboBox.IsEditable = true;
        Add(AnnouncerDeviceComboBox);
        AnnouncerListButton.Click += AnnouncerListButton_Click;
        Add(AnnouncerListButton);
        Add(AnnouncerGainTextBox);
        Add(DuckEnabledCheckBox);
        Add(DuckDepthTextBox);
        Add(DuckThresholdTextBox);
        Add(DuckReleaseTextBox);

        Fill(RtukCodecComboBox, Codecs);
        Add(RtukCodecComboBox);
        Fill(RtukResolutionComboBox, Resolutions);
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

        Fill(StreamCodecComboBox, Codecs);
        Add(StreamCodecComboBox);
        Fill(StreamResolutionComboBox, Resolutions);
        Add(StreamResolutionComboBox);
        Add(StreamBitrateTextBox);
        Add(RtmpUrlTextBox);
        Add(StreamKeyPasswordBox);
        Add(StreamWatchdogCheckBox);
        Add(StreamCheckUrlTextBox);
        Add(StreamRestartDelayTextBox);
        Add(StreamCheckIntervalTextBox);
        StreamExtraTargetsItemsControl.ItemTemplate = StreamTargetTemplate();
        Add(StreamExtraTargetsItemsControl);
        Add(StreamExtraTargetsEmptyText);
        Add(ClickButton(AddStreamExtraTargetButton_Click));

        Add(LiveLogoPathTextBox);
        Add(ClickButton(SelectLiveLogoButton_Click));
        Add(LiveLogoPreviewImage);
        NewsTickerTemplateComboBox.SelectedValuePath = "Id";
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
        AutoBannerCategoriesListBox.ItemTemplate = CheckListTemplate();
        Add(AutoBannerCategoriesListBox);

        Add(PromoEnabledCheckBox);
        Add(PromoBaseMovPathTextBox);
        Add(ClickButton(SelectPromoBaseMovButton_Click));
        Add(ClickButton(ClearPromoBaseMovButton_Click));
        PromoTemplateComboBox.SelectedValuePath = "Id";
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
        PromoOnAirCategoriesListBox.ItemTemplate = CheckListTemplate();
        Add(PromoOnAirCategoriesListBox);
        PromoInVideoCategoriesListBox.ItemTemplate = CheckListTemplate();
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
        (UiMainFontScaleSlider.Minimum, UiMainFontScaleSlider.Maximum) = (0.8, 1.4);
        Add(UiMainFontScaleSlider);
        Add(UiMainFontScaleText);
        UiMediaCardScaleSlider.ValueChanged += UiMediaCardScaleSlider_ValueChanged;
        (UiMediaCardScaleSlider.Minimum, UiMediaCardScaleSlider.Maximum) = (0.8, 1.35);
        Add(UiMediaCardScaleSlider);
        Add(UiMediaCardScaleText);
        UiPlaylistRowHeightSlider.ValueChanged += UiPlaylistRowHeightSlider_ValueChanged;
        (UiPlaylistRowHeightSlider.Maximum, UiPlaylistRowHeightSlider.Minimum) = (72, 36);
        Add(UiPlaylistRowHeightSlider);
        Add(UiPlaylistRowHeightText);
        Add(UiCompactModeCheckBox);
        Add(UiMonitorAudioDelayTextBox);
        Add(DilComboBox);

        Fill(SubtitleModeComboBox, ("kapali", "Gösterme"), ("acik", "Ekrana yaz (açık altyazı)"), ("kapali-altyazi", "Kapalı altyazı (608/708 + teletext)"), ("ikisi", "İkisi birden"));
        Add(SubtitleModeComboBox);
        Add(SubtitleAutoFindCheckBox);
        Add(SubtitleCea608CheckBox);
        Add(SubtitleTeletextCheckBox);
        Add(SubtitleTeletextPageTextBox);
        Fill(SubtitleNationalComboBox, ("3", "Türkçe"), ("0", "İngilizce"), ("1", "Almanca"), ("4", "Fransızca"));
        Add(SubtitleNationalComboBox);
        Add(SubtitleFontSizeTextBox);
        Add(SubtitleBottomTextBox);
        Add(SpeechCaptionsCheckBox);
        Fill(SpeechCaptionLangComboBox, Languages);
        Add(SpeechCaptionLangComboBox);
        Add(SpeechDubCheckBox);
        Fill(SpeechDubLangComboBox, Languages);
        Add(SpeechDubLangComboBox);
        Add(SpeechVoiceComboBox);
        Add(SpeechDuckTextBox);

        Add(SmartSymbolsEnabledCheckBox);
        Add(SmartSymbolsFolderTextBox);
        Add(SmartSymbolsStartTextBox);
        Add(SmartSymbolsReturnTextBox);
        Add(SmartSymbolsLayerTextBox);
        Fill(SmartSymbolsPositionComboBox, ("sol-ust", "Sol üst"), ("sol-alt", "Sol alt"), ("sag-ust", "Sağ üst"), ("sag-alt", "Sağ alt"));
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

    /// <summary>
    /// Shared by the RTÜK recording and stream combos, so adding an entry here changes both lists;
    /// each tag equals its text.
    /// </summary>
    private static readonly (string, string)[] Codecs = { ("auto", "auto"), ("h264_nvenc", "h264_nvenc"), ("hevc_nvenc", "hevc_nvenc"), ("libx264", "libx264"), ("libx265", "libx265") };
    private static readonly (string, string)[] Resolutions = { ("1920x1080", "1920x1080"), ("1280x720", "1280x720"), ("1024x576", "1024x576") };
    /// <summary>
    /// Shared by the caption and dub language combos; tags are two-letter codes and labels are
    /// Turkish names.
    /// </summary>
    private static readonly (string, string)[] Languages = { ("tr", "Türkçe"), ("en", "İngilizce"), ("de", "Almanca"), ("ar", "Arapça"), ("fr", "Fransızca") };

    // Combo items carry the stored value in Tag; the codec, resolution and format combos are read
    // by their text, so those items show the value itself.
    private static void Fill(ComboBox box, params (string Tag, string Text)[] items)
    {
        // Each tuple becomes a new ComboBoxItem appended to Items. Calling Fill twice on one box
        // duplicates its entries, and an empty argument list leaves the box unchanged. Because
        // Items is then in use, WPF refuses an ItemsSource on that box unless Items is cleared
        // first.
        foreach (var (tag, text) in items)
            box.Items.Add(new ComboBoxItem { Content = text, Tag = tag });
    }

    /// <summary>
    /// Builds a template column whose cells each hold a Button captioned with text; Fill is used
    /// twice, giving the category grid its "Renk" and "Sil" columns.
    /// </summary>
    private static DataGridTemplateColumn ButtonColumn(string text, RoutedEventHandler click)
    {
        // FrameworkElementFactory makes a fresh Button for every row, so a single handler serves
        // all rows. The sender's DataContext is that row's category item, which is how the handler
        // knows which row was clicked.
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetValue(ContentControl.ContentProperty, text);
        button.AddHandler(ButtonBase.ClickEvent, click);
        return new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = button } };
    }

    // Category check list row: the tick is bound to IsEnabled and read back on save.
    private static DataTemplate CheckListTemplate()
    {
        var check = new FrameworkElementFactory(typeof(CheckBox));
        // TwoWay with IsChecked's default PropertyChanged trigger updates the item's IsEnabled on
        // each click, without waiting for focus to move.
        check.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsEnabled") { Mode = BindingMode.TwoWay });
        // Name is shown one way as the check box caption; editing a category's Name on the item
        // changes the label but not the reverse.
        check.SetBinding(ContentControl.ContentProperty, new Binding("Name"));
        return new DataTemplate { VisualTree = check };
    }

    // Extra stream target row: enabled, name, address, key (set by hand, a PasswordBox has no
    // binding) and remove.
    private DataTemplate StreamTargetTemplate()
    {
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        var enabled = new FrameworkElementFactory(typeof(CheckBox));
        enabled.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Enabled") { Mode = BindingMode.TwoWay });
        row.AppendChild(enabled);
        // Creates two text boxes in order, Name at 140 and Url at 320 units wide.
        foreach (var (path, width) in new[] { ("Name", 140.0), ("Url", 320.0) })
        {
            var box = new FrameworkElementFactory(typeof(TextBox));
            box.SetValue(WidthProperty, width);
            // PropertyChanged pushes every keystroke to the item instead of on focus loss, so a
            // save clicked while a box still has focus still sees its latest text.
            box.SetBinding(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            row.AppendChild(box);
        }
        // The key box is filled by ExtraTargetKey_Loaded each time a row is realised and written
        // back by ExtraTargetKey_PasswordChanged; both find their target item through the box's
        // DataContext.
        var key = new FrameworkElementFactory(typeof(PasswordBox));
        key.SetValue(WidthProperty, 160.0);
        key.AddHandler(LoadedEvent, new RoutedEventHandler(ExtraTargetKey_Loaded));
        key.AddHandler(PasswordBox.PasswordChangedEvent, new RoutedEventHandler(ExtraTargetKey_PasswordChanged));
        row.AppendChild(key);
        // The "Sil" button's sender carries the row's target item as DataContext, which tells
        // RemoveStreamExtraTargetButton_Click which entry to drop.
        var remove = new FrameworkElementFactory(typeof(Button));
        remove.SetValue(ContentControl.ContentProperty, "Sil");
        remove.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(RemoveStreamExtraTargetButton_Click));
        row.AppendChild(remove);
        // A new template is built on every call. The method is an instance method because its
        // handlers are instance methods of this window.
        return new DataTemplate { VisualTree = row };
    }
}
