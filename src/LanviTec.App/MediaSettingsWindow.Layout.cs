/*
 * Builds the whole media settings window in code. InitializeComponent makes a five-row root grid
 * and fills it by calling one builder per region. Each builder creates its controls, stores them
 * in the internal fields, wires their events to handlers in the rest of the partial class, and
 * returns the region's root element. Builders nest: BuildMainArea calls the two right-panel
 * builders, and BuildMediaKjBottomEditor calls the general, position and color page builders.
 * Several regions put alternative panels into a single grid cell so they overlap. Small factory
 * helpers give many controls a shared handler, and Place sets grid row and column before adding a
 * child.
 */
using LanviTec.App.Views.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms.Integration;
using WinForms = System.Windows.Forms;

namespace LanviTec.App;

public partial class MediaSettingsWindow : Window
{
    /// <summary>
    /// Every field starts as null! only to satisfy nullable checks, and each is assigned while
    /// InitializeComponent builds the tree, so code that reads one before that call gets null.
    /// BottomAreaRow is the only root row definition kept in a field, which leaves the bottom
    /// area's row height open to change after construction.
    /// </summary>
    internal RowDefinition BottomAreaRow = null!;
    internal Border CustomTitleBar = null!;
    internal TextBlock WindowTitleText = null!;
    internal Button TitleMinimizeButton = null!;
    internal Button TitleMaximizeButton = null!;
    internal Button TitleCloseButton = null!;
    internal TextBlock TitleText = null!;
    /// <summary>
    /// PreviewAreaGrid holds PreviewFrame and LoadingOverlay in one cell, and BuildMainArea hooks
    /// its SizeChanged event.
    /// </summary>
    internal Grid PreviewAreaGrid = null!;
    internal Border PreviewFrame = null!;
    /// <summary>
    /// PreviewHost wraps PreviewPanel, a WinForms control, so code that needs a WinForms control
    /// has one inside the WPF layout; PreviewFrame is the WPF border that carries the host.
    /// </summary>
    internal WindowsFormsHost PreviewHost = null!;
    internal WinForms.Panel PreviewPanel = null!;
    internal Border LoadingOverlay = null!;
    internal Button MediaSettingsTabButton = null!;
    internal Button MediaKjSettingsTabButton = null!;
    internal ScrollViewer MediaRightPanel = null!;
    internal TextBlock TechCategoryText = null!;
    internal TextBlock FileNameText = null!;
    internal TextBlock FilePathText = null!;
    internal TextBlock TechResolutionText = null!;
    internal TextBlock TechFpsText = null!;
    internal TextBlock TechVideoCodecText = null!;
    internal TextBlock TechAudioCodecText = null!;
    internal TextBlock TechDurationText = null!;
    internal CheckBox VideoLiveLogoCheckBox = null!;
    internal CheckBox VideoNewsTickerCheckBox = null!;
    internal ComboBox VideoLogoModeComboBox = null!;
    internal TextBox VideoKjNoteTextBox = null!;
    internal Slider VideoVolumeSlider = null!;
    internal TextBlock VideoVolumeText = null!;
    internal TextBlock SmartSymbolSummaryText = null!;
    internal TextBlock SmartSymbolItemNoteText = null!;
    internal Button OpenSmartSymbolsButton = null!;
    internal Grid MediaKjRightPanel = null!;
    internal ListBox MediaKjCardsListBox = null!;
    internal TextBlock MediaKjInfoText = null!;
    internal Grid MediaBottomControlsPanel = null!;
    internal Border WebToolbarPanel = null!;
    internal TextBlock WebToolbarLabel = null!;
    internal Button WebToolbarBack = null!;
    internal Button WebToolbarForward = null!;
    internal Button WebToolbarReload = null!;
    /// <summary>
    /// The lock and listen toggles use a TextBlock as their Content, kept in WebToolbarLockText and
    /// WebToolbarListenText, so their captions can change without replacing the toggle's content.
    /// </summary>
    internal ToggleButton WebToolbarLock = null!;
    internal TextBlock WebToolbarLockText = null!;
    internal ToggleButton WebToolbarListen = null!;
    internal TextBlock WebToolbarListenText = null!;
    internal Button WebToolbarGo = null!;
    internal TextBox WebToolbarUrl = null!;
    internal TextBlock WebToolbarHint = null!;
    internal Grid MediaCountersGrid = null!;
    internal TextBlock ElapsedText = null!;
    internal TextBlock RemainingText = null!;
    internal TextBlock TotalText = null!;
    internal Grid TimelineGrid = null!;
    /// <summary>
    /// TrimSelectionRange, TimelineSlider and the two trim markers all share TimelineGrid's single
    /// cell; BuildTimeline fixes their stacking order.
    /// </summary>
    internal Border TrimSelectionRange = null!;
    internal Slider TimelineSlider = null!;
    internal Border StartTrimMarker = null!;
    internal Border EndTrimMarker = null!;
    internal StackPanel StartTimePanel = null!;
    internal TextBox StartTextBox = null!;
    internal StackPanel TransportButtonsPanel = null!;
    internal Button PlayPauseButton = null!;
    internal TextBlock EndTimeLabel = null!;
    internal TextBox EndTextBox = null!;
    internal Grid MediaKjBottomEditorPanel = null!;
    internal Border MediaKjEditorPanel = null!;
    internal TextBlock MediaKjSelectedTitleText = null!;
    internal Button MediaKjGeneralTabButton = null!;
    internal Button MediaKjPositionTabButton = null!;
    internal Button MediaKjColorTabButton = null!;
    internal ScrollViewer MediaKjGeneralPanel = null!;
    internal CheckBox MediaKjEnabledEditorCheckBox = null!;
    internal CheckBox MediaKjLoopCheckBox = null!;
    internal TextBox MediaKjNameTextBox = null!;
    internal TextBox MediaKjEntrySecondsTextBox = null!;
    internal TextBox MediaKjOnAirSecondsTextBox = null!;
    internal CheckBox MediaKjEntryFromEndCheckBox = null!;
    internal TextBlock MediaKjSourceLabelText = null!;
    internal TextBox MediaKjSourceTextBox = null!;
    internal TextBlock MediaKjTypeText = null!;
    internal Border MediaKjVideoGeneralPanel = null!;
    internal CheckBox MediaKjVideoLoopCheckBox = null!;
    internal TextBox MediaKjVideoStartSecondsTextBox = null!;
    internal TextBlock MediaKjVideoCurrentTimeText = null!;
    internal TextBlock MediaKjVideoTotalTimeText = null!;
    internal Slider MediaKjVideoTimelineSlider = null!;
    internal Button MediaKjVideoPauseResumeButton = null!;
    internal Border MediaKjColorGeneralPanel = null!;
    internal TextBox MediaKjSelectedColorTextBox = null!;
    internal Border MediaKjSelectedColorPreview = null!;
    internal Border MediaKjWebGeneralPanel = null!;
    internal TextBox MediaKjSelectedWebSourceTextBox = null!;
    internal Border MediaKjTextGeneralPanel = null!;
    internal TextBox MediaKjTextLine1TextBox = null!;
    internal TextBox MediaKjTextLine2TextBox = null!;
    internal Slider MediaKjTextFontSizeSlider = null!;
    internal TextBox MediaKjTextFontSizeTextBox = null!;
    internal ComboBox MediaKjTextFontFamilyComboBox = null!;
    internal TextBox MediaKjTextColorTextBox = null!;
    internal CheckBox MediaKjTextShadowEnabledCheckBox = null!;
    internal TextBox MediaKjTextShadowColorTextBox = null!;
    internal Slider MediaKjTextShadowOffsetXSlider = null!;
    internal Slider MediaKjTextShadowOffsetYSlider = null!;
    internal Slider MediaKjTextShadowBlurSlider = null!;
    internal ScrollViewer MediaKjPositionPanel = null!;
    internal Slider MediaKjZoomSlider = null!;
    internal TextBox MediaKjZoomValueBox = null!;
    internal Slider MediaKjZoomXSlider = null!;
    internal TextBox MediaKjZoomXValueBox = null!;
    internal Slider MediaKjZoomYSlider = null!;
    internal TextBox MediaKjZoomYValueBox = null!;
    internal Slider MediaKjPanXSlider = null!;
    internal TextBox MediaKjPanXValueBox = null!;
    internal Slider MediaKjPanYSlider = null!;
    internal TextBox MediaKjPanYValueBox = null!;
    internal Slider MediaKjRotationSlider = null!;
    internal TextBox MediaKjRotationValueBox = null!;
    internal Slider MediaKjCropX1Slider = null!;
    internal TextBox MediaKjCropX1ValueBox = null!;
    internal Slider MediaKjCropY1Slider = null!;
    internal TextBox MediaKjCropY1ValueBox = null!;
    internal Slider MediaKjCropX2Slider = null!;
    internal TextBox MediaKjCropX2ValueBox = null!;
    internal Slider MediaKjCropY2Slider = null!;
    internal TextBox MediaKjCropY2ValueBox = null!;
    internal ScrollViewer MediaKjColorPanel = null!;
    /// <summary>
    /// ColorGradePanel is not a framework control; it comes from the imported Views.Common
    /// namespace.
    /// </summary>
    internal ColorGradePanel MediaKjColorGradePanel = null!;
    internal Slider MediaKjAlphaSlider = null!;
    internal TextBox MediaKjAlphaValueBox = null!;
    /// <summary>
    /// The footer buttons reuse the save and send-to-air handlers that the transport row's unnamed
    /// buttons also use.
    /// </summary>
    internal Button SendToAirFooterButton = null!;
    internal Button SaveFooterButton = null!;

    /// <summary>
    /// Defines the root rows for the title bar, title text, main area, bottom area and footer. Only
    /// row 2 keeps the default star height, so it takes whatever space the four Auto rows leave.
    /// The bottom area is a grid with both bottom builders in the same cell, so the KJ editor
    /// (added second) overlaps the media controls and draws above them where both are visible.
    /// Content is assigned only after every builder has run, so all fields are set by then.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        BottomAreaRow = new RowDefinition { Height = GridLength.Auto };
        root.RowDefinitions.Add(BottomAreaRow);
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Place(root, BuildTitleBar(), 0);

        TitleText = new TextBlock();
        Place(root, TitleText, 1);

        Place(root, BuildMainArea(), 2);

        var bottomArea = new Grid();
        bottomArea.Children.Add(BuildMediaBottomControls());
        bottomArea.Children.Add(BuildMediaKjBottomEditor());
        Place(root, bottomArea, 3);

        Place(root, BuildFooter(), 4);

        Content = root;
    }

    /// <summary>
    /// Creates the caption text and the three window buttons and assembles them into the custom
    /// title bar that is returned and also kept in CustomTitleBar.
    /// </summary>
    private Border BuildTitleBar()
    {
        WindowTitleText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        TitleMinimizeButton = new Button();
        TitleMaximizeButton = new Button();
        TitleCloseButton = new Button();

        // The horizontal stack shows minimize, maximize and close from left to right, in the order
        // they are added.
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(TitleMinimizeButton);
        buttons.Children.Add(TitleMaximizeButton);
        buttons.Children.Add(TitleCloseButton);

        var bar = new DockPanel();
        // The buttons are docked right and added before the caption. The caption is the last
        // child, so it fills the remaining width under DockPanel's default LastChildFill.
        // Reversing the two adds would make the button stack the fill child.
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(buttons);
        bar.Children.Add(WindowTitleText);

        CustomTitleBar = new Border { Child = bar };
        return CustomTitleBar;
    }

    /// <summary>
    /// Column 0 keeps the default star width and column 1 is Auto, so the preview grows with the
    /// window while the side panel takes only the width its content asks for.
    /// </summary>
    private Grid BuildMainArea()
    {
        var mainArea = new Grid();
        mainArea.ColumnDefinitions.Add(new ColumnDefinition());
        mainArea.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The chain panel → WindowsFormsHost → Border is built inside out. Each wrapper needs its
        // child before it is placed in the layout.
        PreviewPanel = new WinForms.Panel();
        PreviewHost = new WindowsFormsHost { Child = PreviewPanel };
        PreviewFrame = new Border { Child = PreviewHost };
        // LoadingOverlay is added after PreviewFrame into the same cell, so in WPF z-order it sits
        // above the frame.
        LoadingOverlay = new Border();

        PreviewAreaGrid = new Grid();
        // SizeChanged fires on the first layout pass as well as on later resizes, so its handler
        // sees the initial size of the preview area too.
        PreviewAreaGrid.SizeChanged += PreviewAreaGrid_SizeChanged;
        PreviewAreaGrid.Children.Add(PreviewFrame);
        PreviewAreaGrid.Children.Add(LoadingOverlay);
        Place(mainArea, PreviewAreaGrid, 0, 0);

        MediaSettingsTabButton = new Button();
        // Each tab button has its own click handler. Nothing here sets which side panel starts
        // visible.
        MediaSettingsTabButton.Click += MediaSettingsTabButton_Click;
        MediaKjSettingsTabButton = new Button();
        MediaKjSettingsTabButton.Click += MediaKjSettingsTabButton_Click;

        var tabs = new StackPanel { Orientation = Orientation.Horizontal };
        tabs.Children.Add(MediaSettingsTabButton);
        tabs.Children.Add(MediaKjSettingsTabButton);

        // Both right panels share one cell of this grid and overlap; MediaKjRightPanel, added
        // second, is on top wherever both are visible.
        var panels = new Grid();
        panels.Children.Add(BuildMediaRightPanel());
        panels.Children.Add(BuildMediaKjRightPanel());

        var side = new DockPanel();
        // The tab strip is docked to the top and added first, so the panels grid, as the last
        // child, fills the rest of the side column's height.
        DockPanel.SetDock(tabs, Dock.Top);
        side.Children.Add(tabs);
        side.Children.Add(panels);
        Place(mainArea, side, 0, 1);

        return mainArea;
    }

    /// <summary>
    /// Creates the file and technical read-outs, the special video settings, volume, color and
    /// smart-symbol controls, and stacks them vertically in the order they are added inside an
    /// auto-scrolling viewer.
    /// </summary>
    private ScrollViewer BuildMediaRightPanel()
    {
        TechCategoryText = new TextBlock();
        FileNameText = new TextBlock();
        FilePathText = new TextBlock();
        TechResolutionText = new TextBlock();
        TechFpsText = new TextBlock();
        TechVideoCodecText = new TextBlock();
        TechAudioCodecText = new TextBlock();
        TechDurationText = new TextBlock();

        VideoLiveLogoCheckBox = new CheckBox();
        // Checked and Unchecked both go to VideoSpecialSetting_Changed, so a toggle in either
        // direction reaches the same handler. That handler also receives the logo combo's
        // SelectionChanged. Sharing it compiles because its second parameter accepts
        // RoutedEventArgs, from which SelectionChangedEventArgs derives.
        VideoLiveLogoCheckBox.Checked += VideoSpecialSetting_Changed;
        VideoLiveLogoCheckBox.Unchecked += VideoSpecialSetting_Changed;

        VideoNewsTickerCheckBox = new CheckBox();
        VideoNewsTickerCheckBox.Checked += VideoSpecialSetting_Changed;
        VideoNewsTickerCheckBox.Unchecked += VideoSpecialSetting_Changed;

        VideoLogoModeComboBox = new ComboBox();
        // Each item shows its Content text while Tag carries a separate short key; for example,
        // the "Logo yok" item has the tag "none". The four items are added before SelectionChanged
        // is hooked, and adding items does not select one, so filling the list raises no selection
        // change.
        foreach (var (tag, text) in new[] { ("auto", "Otomatik"), ("normal", "Normal logo"), ("reklam", "Reklam logosu"), ("none", "Logo yok") })
            VideoLogoModeComboBox.Items.Add(new ComboBoxItem { Content = text, Tag = tag });
        VideoLogoModeComboBox.SelectionChanged += VideoSpecialSetting_Changed;

        VideoKjNoteTextBox = new TextBox();

        // Volume is shown in percent; the item stores 0..2.
        VideoVolumeSlider = new Slider { Maximum = 200 };
        // The handler is attached after the initializer sets Maximum. With the default Minimum and
        // Value both 0, setting the range changes nothing anyway, so the handler first runs on a
        // later value change.
        VideoVolumeSlider.ValueChanged += VideoVolumeSlider_ValueChanged;
        VideoVolumeText = new TextBlock();

        // This button is kept only in a local, so after construction it is reachable through the
        // visual tree or as the sender in its click handler.
        var openMainVideoColorButton = CreateButton(OpenMainVideoColorButton_Click);

        SmartSymbolSummaryText = new TextBlock();
        // Loaded fires when the text block joins a loaded tree, after construction rather than
        // during it, and can fire again if the element is removed and re-added.
        SmartSymbolSummaryText.Loaded += SmartSymbolSummaryText_Loaded;
        SmartSymbolItemNoteText = new TextBlock();

        OpenSmartSymbolsButton = new Button();
        OpenSmartSymbolsButton.Click += OpenSmartSymbolsButton_Click;

        // The add order is the top-to-bottom display order of the panel.
        var content = new StackPanel();
        content.Children.Add(TechCategoryText);
        content.Children.Add(FileNameText);
        content.Children.Add(FilePathText);
        content.Children.Add(TechResolutionText);
        content.Children.Add(TechFpsText);
        content.Children.Add(TechVideoCodecText);
        content.Children.Add(TechAudioCodecText);
        content.Children.Add(TechDurationText);
        content.Children.Add(VideoLiveLogoCheckBox);
        content.Children.Add(VideoNewsTickerCheckBox);
        content.Children.Add(VideoLogoModeComboBox);
        content.Children.Add(VideoKjNoteTextBox);
        content.Children.Add(VideoVolumeSlider);
        content.Children.Add(VideoVolumeText);
        content.Children.Add(openMainVideoColorButton);
        content.Children.Add(SmartSymbolSummaryText);
        content.Children.Add(SmartSymbolItemNoteText);
        content.Children.Add(OpenSmartSymbolsButton);

        // With Auto visibility, the vertical scroll bar appears only when the stacked content is
        // taller than the viewer.
        MediaRightPanel = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = content
        };
        return MediaRightPanel;
    }

    /// <summary>
    /// The rows are Auto, star and Auto, so the command strip and info text take their natural
    /// height and the card list gets all remaining height.
    /// </summary>
    private Grid BuildMediaKjRightPanel()
    {
        MediaKjRightPanel = new Grid();
        MediaKjRightPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        MediaKjRightPanel.RowDefinitions.Add(new RowDefinition());
        MediaKjRightPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var commands = new StackPanel { Orientation = Orientation.Horizontal };
        // The add and delete buttons come from CreateButton and are not stored in fields.
        commands.Children.Add(CreateButton(MediaKjAddButton_Click));
        commands.Children.Add(CreateButton(MediaKjDeleteButton_Click));
        Place(MediaKjRightPanel, commands, 0);

        MediaKjCardsListBox = new ListBox();
        // Selecting a different card raises MediaKjCardsListBox_SelectionChanged, including
        // selection changes made from code.
        MediaKjCardsListBox.SelectionChanged += MediaKjCardsListBox_SelectionChanged;
        Place(MediaKjRightPanel, MediaKjCardsListBox, 1);

        MediaKjInfoText = new TextBlock();
        Place(MediaKjRightPanel, MediaKjInfoText, 2);

        return MediaKjRightPanel;
    }

    /// <summary>
    /// Stacks the web toolbar, the counters, the timeline and the transport row in rows 0 to 3 of
    /// one grid, which is returned and kept in MediaBottomControlsPanel.
    /// </summary>
    private Grid BuildMediaBottomControls()
    {
        MediaBottomControlsPanel = new Grid();
        // All four rows are Auto, so the panel's height is the sum of its rows' content heights,
        // and the root's Auto BottomAreaRow sizes to that.
        for (var i = 0; i < 4; i++)
        {
            MediaBottomControlsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        Place(MediaBottomControlsPanel, BuildWebToolbar(), 0);

        ElapsedText = new TextBlock();
        RemainingText = new TextBlock();
        TotalText = new TextBlock();
        MediaCountersGrid = new Grid();
        // The three columns are all star-sized and so share the width equally; at 900 pixels wide,
        // elapsed, remaining and total each get 300.
        MediaCountersGrid.ColumnDefinitions.Add(new ColumnDefinition());
        MediaCountersGrid.ColumnDefinitions.Add(new ColumnDefinition());
        MediaCountersGrid.ColumnDefinitions.Add(new ColumnDefinition());
        Place(MediaCountersGrid, ElapsedText, 0, 0);
        Place(MediaCountersGrid, RemainingText, 0, 1);
        Place(MediaCountersGrid, TotalText, 0, 2);
        Place(MediaBottomControlsPanel, MediaCountersGrid, 1);

        Place(MediaBottomControlsPanel, BuildTimeline(), 2);

        // This DockPanel holds the start panel on the left and the end panel on the right, then
        // the transport buttons as the last child filling the middle; that add order must be kept
        // for the centre fill to work.
        var controls = new DockPanel();

        StartTextBox = new TextBox();
        StartTextBox.LostFocus += StartTextBox_LostFocus;
        // Both time boxes share StartEndTextBox_KeyDown but have separate LostFocus handlers, so
        // the shared key handler can tell the boxes apart only by its sender.
        StartTextBox.KeyDown += StartEndTextBox_KeyDown;
        StartTimePanel = new StackPanel { Orientation = Orientation.Horizontal };
        StartTimePanel.Children.Add(StartTextBox);
        DockPanel.SetDock(StartTimePanel, Dock.Left);
        controls.Children.Add(StartTimePanel);

        EndTimeLabel = new TextBlock();
        EndTextBox = new TextBox();
        EndTextBox.LostFocus += EndTextBox_LostFocus;
        EndTextBox.KeyDown += StartEndTextBox_KeyDown;
        var endTimePanel = new StackPanel { Orientation = Orientation.Horizontal };
        endTimePanel.Children.Add(EndTimeLabel);
        endTimePanel.Children.Add(EndTextBox);
        DockPanel.SetDock(endTimePanel, Dock.Right);
        controls.Children.Add(endTimePanel);

        PlayPauseButton = new Button();
        PlayPauseButton.Click += PlayPauseButton_Click;
        // Because the transport panel is the fill child, Center alignment places the buttons in
        // the middle of the space between the start and end panels instead of stretching them.
        TransportButtonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        TransportButtonsPanel.Children.Add(PlayPauseButton);
        // Set start, set end, reset trim, save and send-to-air are unnamed buttons. The save and
        // send-to-air handlers are also wired to the footer buttons, so both places run the same
        // code.
        TransportButtonsPanel.Children.Add(CreateButton(SetStartButton_Click));
        TransportButtonsPanel.Children.Add(CreateButton(SetEndButton_Click));
        TransportButtonsPanel.Children.Add(CreateButton(ResetTrimButton_Click));
        TransportButtonsPanel.Children.Add(CreateButton(SaveButton_Click));
        TransportButtonsPanel.Children.Add(CreateButton(SendToAirButton_Click));
        controls.Children.Add(TransportButtonsPanel);

        Place(MediaBottomControlsPanel, controls, 3);

        return MediaBottomControlsPanel;
    }

    /// <summary>
    /// Builds the web navigation row and the hint below it, returned inside WebToolbarPanel.
    /// </summary>
    private Border BuildWebToolbar()
    {
        WebToolbarLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };

        WebToolbarBack = new Button();
        WebToolbarBack.Click += WebToolbarBack_Click;
        WebToolbarForward = new Button();
        WebToolbarForward.Click += WebToolbarForward_Click;
        WebToolbarReload = new Button();
        WebToolbarReload.Click += WebToolbarReload_Click;

        WebToolbarLockText = new TextBlock();
        WebToolbarLock = new ToggleButton { Content = WebToolbarLockText };
        // For a ToggleButton, a user click flips IsChecked before Click is raised, so the handler
        // sees the new state; setting IsChecked from code raises no Click.
        WebToolbarLock.Click += WebToolbarLock_Click;

        WebToolbarListenText = new TextBlock();
        WebToolbarListen = new ToggleButton { Content = WebToolbarListenText };
        WebToolbarListen.Click += WebToolbarListen_Click;

        WebToolbarGo = new Button();
        WebToolbarGo.Click += WebToolbarGo_Click;

        WebToolbarUrl = new TextBox();
        WebToolbarUrl.KeyDown += WebToolbarUrl_KeyDown;

        WebToolbarHint = new TextBlock();

        var bar = new DockPanel();
        // Docking each element left in array order lays them out from left to right: label, back,
        // forward, reload, lock, listen.
        foreach (UIElement element in new UIElement[]
                 {
                     WebToolbarLabel, WebToolbarBack, WebToolbarForward,
                     WebToolbarReload, WebToolbarLock, WebToolbarListen
                 })
        {
            DockPanel.SetDock(element, Dock.Left);
            bar.Children.Add(element);
        }
        // Go is docked right before the URL box is added, so the URL box, as the last child,
        // stretches across the space between the listen toggle and Go.
        DockPanel.SetDock(WebToolbarGo, Dock.Right);
        bar.Children.Add(WebToolbarGo);
        bar.Children.Add(WebToolbarUrl);

        // The hint sits on its own line under the toolbar row.
        var content = new StackPanel();
        content.Children.Add(bar);
        content.Children.Add(WebToolbarHint);

        WebToolbarPanel = new Border { Child = content };
        return WebToolbarPanel;
    }

    /// <summary>
    /// All four children share the grid's single cell and stack in add order: the trim range is
    /// below the slider and the two markers are above it, so the markers receive mouse input first
    /// where they overlap the slider.
    /// </summary>
    private Grid BuildTimeline()
    {
        // Left alignment makes the range's horizontal placement follow its Margin and Width
        // instead of stretching across the cell; the trim markers use the same alignment.
        TrimSelectionRange = new Border { HorizontalAlignment = HorizontalAlignment.Left };

        TimelineSlider = new Slider();
        TimelineSlider.ValueChanged += TimelineSlider_ValueChanged;
        // Preview (tunnelling) events reach these handlers before the slider's thumb and track
        // process the press. A bubbling subscription could miss a press those parts mark as
        // handled.
        TimelineSlider.PreviewMouseLeftButtonDown += TimelineSlider_MouseLeftButtonDown;
        TimelineSlider.PreviewMouseLeftButtonUp += TimelineSlider_MouseLeftButtonUp;

        // Both markers come from the same factory, so they share every drag handler and differ
        // only by sender.
        StartTrimMarker = CreateTrimMarker();
        EndTrimMarker = CreateTrimMarker();

        TimelineGrid = new Grid();
        // The timeline grid's SizeChanged also fires on the first layout, so its handler sees the
        // initial width as well as later resizes.
        TimelineGrid.SizeChanged += TimelineGrid_SizeChanged;
        TimelineGrid.Children.Add(TrimSelectionRange);
        TimelineGrid.Children.Add(TimelineSlider);
        TimelineGrid.Children.Add(StartTrimMarker);
        TimelineGrid.Children.Add(EndTrimMarker);
        return TimelineGrid;
    }

    /// <summary>
    /// Wires the press, move, release and capture-loss events for one trim marker. LostMouseCapture
    /// gives a drag an end point when capture is taken away without a button release.
    /// </summary>
    private Border CreateTrimMarker()
    {
        var marker = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        marker.MouseLeftButtonDown += TrimMarker_MouseLeftButtonDown;
        marker.MouseMove += TrimMarker_MouseMove;
        marker.MouseLeftButtonUp += TrimMarker_MouseLeftButtonUp;
        marker.LostMouseCapture += TrimMarker_LostMouseCapture;
        return marker;
    }

    /// <summary>
    /// Builds the KJ editor as a header row of the title plus three tab buttons over a grid of
    /// three overlapping pages, wrapped in MediaKjEditorPanel and then in MediaKjBottomEditorPanel.
    /// </summary>
    private Grid BuildMediaKjBottomEditor()
    {
        MediaKjSelectedTitleText = new TextBlock();

        MediaKjGeneralTabButton = new Button();
        MediaKjGeneralTabButton.Click += MediaKjGeneralTabButton_Click;
        MediaKjPositionTabButton = new Button();
        MediaKjPositionTabButton.Click += MediaKjPositionTabButton_Click;
        MediaKjColorTabButton = new Button();
        MediaKjColorTabButton.Click += MediaKjColorTabButton_Click;

        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(MediaKjSelectedTitleText);
        header.Children.Add(MediaKjGeneralTabButton);
        header.Children.Add(MediaKjPositionTabButton);
        header.Children.Add(MediaKjColorTabButton);

        // The general, position and color pages share one cell, with the color page on top
        // wherever more than one is visible.
        var pages = new Grid();
        pages.Children.Add(BuildMediaKjGeneralPanel());
        pages.Children.Add(BuildMediaKjPositionPanel());
        pages.Children.Add(BuildMediaKjColorPanel());

        var editor = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        editor.Children.Add(header);
        editor.Children.Add(pages);

        MediaKjEditorPanel = new Border { Child = editor };

        MediaKjBottomEditorPanel = new Grid();
        MediaKjBottomEditorPanel.Children.Add(MediaKjEditorPanel);
        return MediaKjBottomEditorPanel;
    }

    /// <summary>
    /// Controls made by the CreateEditor helpers all report to MediaKjEditorSettingChanged or
    /// MediaKjEditorTextChanged. The four type-specific subpanels added at the end wire their own
    /// handlers instead.
    /// </summary>
    private ScrollViewer BuildMediaKjGeneralPanel()
    {
        MediaKjEnabledEditorCheckBox = CreateEditorCheckBox();
        MediaKjLoopCheckBox = CreateEditorCheckBox();
        MediaKjNameTextBox = CreateEditorTextBox();
        MediaKjEntrySecondsTextBox = CreateEditorTextBox();
        MediaKjOnAirSecondsTextBox = CreateEditorTextBox();
        MediaKjEntryFromEndCheckBox = CreateEditorCheckBox();
        MediaKjSourceLabelText = new TextBlock();
        MediaKjSourceTextBox = CreateEditorTextBox();
        MediaKjTypeText = new TextBlock();

        var content = new StackPanel();
        content.Children.Add(MediaKjEnabledEditorCheckBox);
        content.Children.Add(MediaKjLoopCheckBox);
        content.Children.Add(MediaKjNameTextBox);
        content.Children.Add(MediaKjEntrySecondsTextBox);
        content.Children.Add(MediaKjOnAirSecondsTextBox);
        content.Children.Add(MediaKjEntryFromEndCheckBox);
        content.Children.Add(MediaKjSourceLabelText);
        content.Children.Add(MediaKjSourceTextBox);
        content.Children.Add(MediaKjTypeText);
        // All four type-specific subpanels are children of the same stack, below the common
        // fields.
        content.Children.Add(BuildMediaKjVideoGeneralPanel());
        content.Children.Add(BuildMediaKjColorGeneralPanel());
        content.Children.Add(BuildMediaKjWebGeneralPanel());
        content.Children.Add(BuildMediaKjTextGeneralPanel());

        MediaKjGeneralPanel = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = content
        };
        return MediaKjGeneralPanel;
    }

    /// <summary>
    /// The loop box here is created directly rather than through CreateEditorCheckBox, so its
    /// changes go to MediaKjTypeGeneralSettingChanged and not to the common editor handler.
    /// </summary>
    private Border BuildMediaKjVideoGeneralPanel()
    {
        MediaKjVideoLoopCheckBox = new CheckBox();
        MediaKjVideoLoopCheckBox.Checked += MediaKjTypeGeneralSettingChanged;
        MediaKjVideoLoopCheckBox.Unchecked += MediaKjTypeGeneralSettingChanged;

        MediaKjVideoStartSecondsTextBox = new TextBox();
        // TextChanged fires on every edit, including assignments to Text from code, so loading a
        // value into this box also reaches MediaKjTypeGeneralTextChanged.
        MediaKjVideoStartSecondsTextBox.TextChanged += MediaKjTypeGeneralTextChanged;

        MediaKjVideoCurrentTimeText = new TextBlock();
        MediaKjVideoTotalTimeText = new TextBlock();

        MediaKjVideoTimelineSlider = new Slider();
        MediaKjVideoTimelineSlider.ValueChanged += MediaKjVideoTimelineSlider_ValueChanged;
        // As on the main timeline, Preview mouse events let the handlers see presses before the
        // slider's thumb and track process them.
        MediaKjVideoTimelineSlider.PreviewMouseLeftButtonDown += MediaKjVideoTimelineSlider_MouseLeftButtonDown;
        MediaKjVideoTimelineSlider.PreviewMouseLeftButtonUp += MediaKjVideoTimelineSlider_MouseLeftButtonUp;

        MediaKjVideoPauseResumeButton = new Button();
        MediaKjVideoPauseResumeButton.Click += MediaKjVideoPauseResumeButton_Click;

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        // The preview-load and restart buttons are unnamed; only the pause/resume button is kept
        // in a field.
        buttons.Children.Add(CreateButton(MediaKjVideoPreviewLoadButton_Click));
        buttons.Children.Add(MediaKjVideoPauseResumeButton);
        buttons.Children.Add(CreateButton(MediaKjVideoRestartButton_Click));

        var content = new StackPanel();
        content.Children.Add(MediaKjVideoLoopCheckBox);
        content.Children.Add(MediaKjVideoStartSecondsTextBox);
        content.Children.Add(MediaKjVideoCurrentTimeText);
        content.Children.Add(MediaKjVideoTotalTimeText);
        content.Children.Add(MediaKjVideoTimelineSlider);
        content.Children.Add(buttons);

        MediaKjVideoGeneralPanel = new Border { Child = content };
        return MediaKjVideoGeneralPanel;
    }

    /// <summary>
    /// The color text box shares MediaKjTypeGeneralTextChanged with the video start and web source
    /// boxes, so that handler receives edits from all three.
    /// </summary>
    private Border BuildMediaKjColorGeneralPanel()
    {
        MediaKjSelectedColorTextBox = new TextBox();
        MediaKjSelectedColorTextBox.TextChanged += MediaKjTypeGeneralTextChanged;
        MediaKjSelectedColorPreview = new Border();

        var content = new StackPanel();
        content.Children.Add(MediaKjSelectedColorTextBox);
        content.Children.Add(MediaKjSelectedColorPreview);
        content.Children.Add(CreateButton(MediaKjSelectedColorPickButton_Click));
        content.Children.Add(CreateButton(MediaKjApplySelectedColorButton_Click));

        MediaKjColorGeneralPanel = new Border { Child = content };
        return MediaKjColorGeneralPanel;
    }

    /// <summary>
    /// The web source box and its refresh and apply buttons form this subpanel. The box's edits go
    /// to the shared type-general text handler.
    /// </summary>
    private Border BuildMediaKjWebGeneralPanel()
    {
        MediaKjSelectedWebSourceTextBox = new TextBox();
        MediaKjSelectedWebSourceTextBox.TextChanged += MediaKjTypeGeneralTextChanged;

        var content = new StackPanel();
        content.Children.Add(MediaKjSelectedWebSourceTextBox);
        content.Children.Add(CreateButton(MediaKjRefreshSelectedWebButton_Click));
        content.Children.Add(CreateButton(MediaKjApplySelectedWebSourceButton_Click));

        MediaKjWebGeneralPanel = new Border { Child = content };
        return MediaKjWebGeneralPanel;
    }

    /// <summary>
    /// The two text lines, text color and shadow color boxes come from CreateEditorTextBox, so each
    /// keystroke reaches MediaKjEditorTextChanged.
    /// </summary>
    private Border BuildMediaKjTextGeneralPanel()
    {
        MediaKjTextLine1TextBox = CreateEditorTextBox();
        MediaKjTextLine2TextBox = CreateEditorTextBox();

        // CreateEditorSlider sets Minimum before it subscribes, so raising Minimum to 12 coerces
        // Value from 0 to 12 without the handler running during construction.
        MediaKjTextFontSizeSlider = CreateEditorSlider(12, 180);
        MediaKjTextFontSizeTextBox = new TextBox();
        // The font size box does not come from CreateEditorTextBox and has no TextChanged handler.
        // Its value is handled on LostFocus or on a key seen in PreviewKeyDown, before the TextBox
        // processes that key.
        MediaKjTextFontSizeTextBox.LostFocus += MediaKjTextStyleValueBox_LostFocus;
        MediaKjTextFontSizeTextBox.PreviewKeyDown += MediaKjTextStyleValueBox_PreviewKeyDown;

        MediaKjTextFontFamilyComboBox = new ComboBox();
        // These items carry only Content with no Tag, unlike the logo-mode combo, so the family
        // name is the displayed text itself.
        foreach (var font in new[] { "Arial", "Nunito Bold", "Nunito ExtraBold", "Nunito Black" })
            MediaKjTextFontFamilyComboBox.Items.Add(new ComboBoxItem { Content = font });
        // The combo shares MediaKjEditorSettingChanged with the checkbox and slider events, which
        // compiles because the handler's second parameter accepts RoutedEventArgs.
        MediaKjTextFontFamilyComboBox.SelectionChanged += MediaKjEditorSettingChanged;

        MediaKjTextColorTextBox = CreateEditorTextBox();
        MediaKjTextShadowEnabledCheckBox = CreateEditorCheckBox();
        MediaKjTextShadowColorTextBox = CreateEditorTextBox();
        // The shadow offsets run from -30 to 30 with 0 inside the range, so Value stays 0. The
        // blur runs from 0 to 50.
        MediaKjTextShadowOffsetXSlider = CreateEditorSlider(-30, 30);
        MediaKjTextShadowOffsetYSlider = CreateEditorSlider(-30, 30);
        MediaKjTextShadowBlurSlider = CreateEditorSlider(0, 50);

        var content = new StackPanel();
        content.Children.Add(MediaKjTextLine1TextBox);
        content.Children.Add(MediaKjTextLine2TextBox);
        content.Children.Add(MediaKjTextFontSizeSlider);
        content.Children.Add(MediaKjTextFontSizeTextBox);
        content.Children.Add(MediaKjTextFontFamilyComboBox);
        content.Children.Add(MediaKjTextColorTextBox);
        content.Children.Add(CreateButton(MediaKjTextColorPickButton_Click));
        content.Children.Add(MediaKjTextShadowEnabledCheckBox);
        content.Children.Add(MediaKjTextShadowColorTextBox);
        content.Children.Add(CreateButton(MediaKjTextShadowColorPickButton_Click));
        content.Children.Add(MediaKjTextShadowOffsetXSlider);
        content.Children.Add(MediaKjTextShadowOffsetYSlider);
        content.Children.Add(MediaKjTextShadowBlurSlider);

        MediaKjTextGeneralPanel = new Border { Child = content };
        return MediaKjTextGeneralPanel;
    }

    /// <summary>
    /// Sliders keep the default Minimum of 0 where none is set, so zoom runs 0 to 3 and crop 0 to
    /// 1, while pan covers -1 to 1 and rotation -360 to 360. Handlers are attached only later in
    /// CreatePositionRow, after the ranges are set.
    /// </summary>
    private ScrollViewer BuildMediaKjPositionPanel()
    {
        // Ranges match the clamps used when the values are read; the value box Tag names the
        // field for the typed value and the row's reset button.
        MediaKjZoomSlider = new Slider { Maximum = 3 };
        MediaKjZoomValueBox = new TextBox { Tag = "Zoom" };
        MediaKjZoomXSlider = new Slider { Maximum = 3 };
        MediaKjZoomXValueBox = new TextBox { Tag = "ZoomX" };
        MediaKjZoomYSlider = new Slider { Maximum = 3 };
        MediaKjZoomYValueBox = new TextBox { Tag = "ZoomY" };
        MediaKjPanXSlider = new Slider { Minimum = -1, Maximum = 1 };
        MediaKjPanXValueBox = new TextBox { Tag = "PanX" };
        MediaKjPanYSlider = new Slider { Minimum = -1, Maximum = 1 };
        MediaKjPanYValueBox = new TextBox { Tag = "PanY" };
        MediaKjRotationSlider = new Slider { Minimum = -360, Maximum = 360 };
        MediaKjRotationValueBox = new TextBox { Tag = "Rotation" };
        MediaKjCropX1Slider = new Slider { Maximum = 1 };
        MediaKjCropX1ValueBox = new TextBox { Tag = "CropX1" };
        MediaKjCropY1Slider = new Slider { Maximum = 1 };
        MediaKjCropY1ValueBox = new TextBox { Tag = "CropY1" };
        MediaKjCropX2Slider = new Slider { Maximum = 1 };
        MediaKjCropX2ValueBox = new TextBox { Tag = "CropX2" };
        MediaKjCropY2Slider = new Slider { Maximum = 1 };
        MediaKjCropY2ValueBox = new TextBox { Tag = "CropY2" };

        var content = new StackPanel();
        // Rows appear top to bottom in this order, with the reset-all button last.
        content.Children.Add(CreatePositionRow(MediaKjZoomSlider, MediaKjZoomValueBox));
        content.Children.Add(CreatePositionRow(MediaKjZoomXSlider, MediaKjZoomXValueBox));
        content.Children.Add(CreatePositionRow(MediaKjZoomYSlider, MediaKjZoomYValueBox));
        content.Children.Add(CreatePositionRow(MediaKjPanXSlider, MediaKjPanXValueBox));
        content.Children.Add(CreatePositionRow(MediaKjPanYSlider, MediaKjPanYValueBox));
        content.Children.Add(CreatePositionRow(MediaKjRotationSlider, MediaKjRotationValueBox));
        content.Children.Add(CreatePositionRow(MediaKjCropX1Slider, MediaKjCropX1ValueBox));
        content.Children.Add(CreatePositionRow(MediaKjCropY1Slider, MediaKjCropY1ValueBox));
        content.Children.Add(CreatePositionRow(MediaKjCropX2Slider, MediaKjCropX2ValueBox));
        content.Children.Add(CreatePositionRow(MediaKjCropY2Slider, MediaKjCropY2ValueBox));
        content.Children.Add(CreateButton(MediaKjResetAllPositionButton_Click));

        MediaKjPositionPanel = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = content
        };
        return MediaKjPositionPanel;
    }

    /// <summary>
    /// Hooks the slider to the common editor handler and the value box to the position commit
    /// handlers, then lays out one row with a reset button.
    /// </summary>
    private DockPanel CreatePositionRow(Slider slider, TextBox valueBox)
    {
        slider.ValueChanged += MediaKjEditorSettingChanged;
        valueBox.LostFocus += MediaKjPositionValueBox_LostFocus;
        valueBox.PreviewKeyDown += MediaKjPositionValueBox_PreviewKeyDown;

        var resetButton = CreateButton(MediaKjResetSinglePositionButton_Click);
        // Copying the box's Tag to the reset button gives both the same key (for example "PanX"),
        // so the shared reset handler can tell which row it belongs to from its sender.
        resetButton.Tag = valueBox.Tag;

        var row = new DockPanel();
        // The reset button is docked right first and so sits at the far right, the value box is
        // docked right next to its left, and the slider, added last, fills the rest.
        DockPanel.SetDock(resetButton, Dock.Right);
        DockPanel.SetDock(valueBox, Dock.Right);
        row.Children.Add(resetButton);
        row.Children.Add(valueBox);
        row.Children.Add(slider);
        return row;
    }

    /// <summary>
    /// Places the color grade control above a single alpha row laid out like a position row.
    /// </summary>
    private ScrollViewer BuildMediaKjColorPanel()
    {
        MediaKjColorGradePanel = new ColorGradePanel();

        // The alpha slider comes from CreateEditorSlider and so reports to
        // MediaKjEditorSettingChanged. Its value box uses the color commit handlers rather than
        // the position ones.
        MediaKjAlphaSlider = CreateEditorSlider(0, 255);
        MediaKjAlphaValueBox = new TextBox { Tag = "Alpha" };
        MediaKjAlphaValueBox.LostFocus += MediaKjColorValueBox_LostFocus;
        MediaKjAlphaValueBox.PreviewKeyDown += MediaKjColorValueBox_PreviewKeyDown;

        var resetButton = CreateButton(MediaKjResetSingleColorButton_Click);
        // This literal is set separately from the box's Tag instead of being copied as in
        // CreatePositionRow, so the two "Alpha" strings must be kept equal by hand.
        resetButton.Tag = "Alpha";

        var alphaRow = new DockPanel();
        DockPanel.SetDock(resetButton, Dock.Right);
        DockPanel.SetDock(MediaKjAlphaValueBox, Dock.Right);
        alphaRow.Children.Add(resetButton);
        alphaRow.Children.Add(MediaKjAlphaValueBox);
        alphaRow.Children.Add(MediaKjAlphaSlider);

        var content = new StackPanel();
        content.Children.Add(MediaKjColorGradePanel);
        content.Children.Add(alphaRow);

        MediaKjColorPanel = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = content
        };
        return MediaKjColorPanel;
    }

    /// <summary>
    /// The right-aligned footer shows send-to-air then save, running the same handlers as the
    /// matching transport buttons.
    /// </summary>
    private StackPanel BuildFooter()
    {
        SendToAirFooterButton = new Button();
        SendToAirFooterButton.Click += SendToAirButton_Click;
        SaveFooterButton = new Button();
        SaveFooterButton.Click += SaveButton_Click;

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        footer.Children.Add(SendToAirFooterButton);
        footer.Children.Add(SaveFooterButton);
        return footer;
    }

    /// <summary>
    /// Both Checked and Unchecked go to MediaKjEditorSettingChanged, so either toggle direction
    /// reaches it.
    /// </summary>
    private CheckBox CreateEditorCheckBox()
    {
        var checkBox = new CheckBox();
        checkBox.Checked += MediaKjEditorSettingChanged;
        checkBox.Unchecked += MediaKjEditorSettingChanged;
        return checkBox;
    }

    /// <summary>
    /// Each text box made here reports every text change, typed or assigned from code, to
    /// MediaKjEditorTextChanged.
    /// </summary>
    private TextBox CreateEditorTextBox()
    {
        var textBox = new TextBox();
        textBox.TextChanged += MediaKjEditorTextChanged;
        return textBox;
    }

    /// <summary>
    /// The range is set in the initializer before the handler is attached, so any coercion of Value
    /// caused by the range does not reach MediaKjEditorSettingChanged.
    /// </summary>
    private Slider CreateEditorSlider(double minimum, double maximum)
    {
        var slider = new Slider { Minimum = minimum, Maximum = maximum };
        slider.ValueChanged += MediaKjEditorSettingChanged;
        return slider;
    }

    /// <summary>
    /// Returns a button with only a click handler and no content. Callers that need the button
    /// later either keep the reference or set its Tag.
    /// </summary>
    private static Button CreateButton(RoutedEventHandler click)
    {
        var button = new Button();
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Sets the attached Grid.Row and Grid.Column, with the column defaulting to 0, and then adds
    /// the element; the attached values take effect whether set before or after adding.
    /// </summary>
    private static void Place(Grid grid, UIElement element, int row, int column = 0)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }
}
