/*
 * Copies the audio, subtitle, smart symbol, speech, redundancy, limiter and ducking, multicorder
 * and extra stream target settings from _settings into this window's controls, and handles two
 * buttons on those pages. The loader first replaces any missing settings section with a new
 * default object, so it changes _settings as well as the UI. Stored stream targets are copied into
 * the observable _streamExtraTargets collection that backs the items control. The pairing key
 * button can overwrite an existing key only after confirmation. The announcer button asks the
 * owning MainWindow for audio input devices and fills the device combo with them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LanviTec.App.Helpers;
using LanviTec.App.Core.Playout;
using LanviTec.App.Models;

namespace LanviTec.App;

public partial class GlobalSettingsWindow : Window
{
    private void LoadLoudnessMulticorderAndExtraTargetsToUi()
    {
        // Missing sections are created on the settings object itself, so every later read in this
        // method can dereference them without null checks.
        _settings.Loudness ??= new AudioLoudnessSettings();
        _settings.Multicorder ??= new MulticorderSettings();
        _settings.Stream ??= new StreamSettings();

        LoudnessNormalizeCheckBox.IsChecked = _settings.Loudness.NormalizeEnabled;
        SelectLoudnessTarget(_settings.Loudness.TargetLufs);
        // The clamp to the range -3..0 applies only to the displayed text; the stored value is not
        // changed. For example, 1.5 shows as "0", -4 shows as "-3", and -1.24 shows as "-1.2"
        // under the "0.#" format.
        LoudnessMaxTruePeakTextBox.Text = Math.Clamp(_settings.Loudness.MaxTruePeak, -3, 0).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);

        _settings.Subtitles ??= new SubtitleSettings();
        _settings.SmartSymbols ??= new SmartSymbolSettings();
        var sub = _settings.Subtitles;
        var smart = _settings.SmartSymbols;
        // The combo selection is found by comparing each item's Tag with the stored string. A
        // stored value that is unknown or null selects the first item.
        SubtitleModeComboBox.SelectedItem = SubtitleModeComboBox.Items.Cast<ComboBoxItem>()
                                                .FirstOrDefault(i => (string)i.Tag == sub.Mode) ?? SubtitleModeComboBox.Items[0];
        SubtitleAutoFindCheckBox.IsChecked = sub.AutoFind;
        SubtitleCea608CheckBox.IsChecked = sub.Cea608;
        SubtitleTeletextCheckBox.IsChecked = sub.Teletext;
        SubtitleTeletextPageTextBox.Text = sub.TeletextPage.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // The number is turned into text with the invariant culture so the Tag match does not
        // depend on the user's locale. The text boxes, by contrast, use the current culture.
        SubtitleNationalComboBox.SelectedItem = SubtitleNationalComboBox.Items.Cast<ComboBoxItem>()
                                                    .FirstOrDefault(i => (string)i.Tag == sub.NationalOption.ToString(System.Globalization.CultureInfo.InvariantCulture))
                                                ?? SubtitleNationalComboBox.Items[0];
        SubtitleFontSizeTextBox.Text = sub.FontSize.ToString(System.Globalization.CultureInfo.CurrentCulture);
        SubtitleBottomTextBox.Text = sub.BottomPercent.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // Akıllı semboller
        SmartSymbolsEnabledCheckBox.IsChecked = smart.Enabled;
        // The box shows the folder returned by SmartSymbols.ResolveFolder for the stored folder
        // and the app's smart symbols directory, not the raw stored value.
        SmartSymbolsFolderTextBox.Text = SmartSymbols.ResolveFolder(smart.Folder, AppPaths.SmartSymbolsDirectory);
        SmartSymbolsStartTextBox.Text = smart.StartSeconds.ToString(System.Globalization.CultureInfo.CurrentCulture);
        SmartSymbolsReturnTextBox.Text = smart.ReturnSeconds.ToString(System.Globalization.CultureInfo.CurrentCulture);
        SmartSymbolsLayerTextBox.Text = smart.Layer.ToString(System.Globalization.CultureInfo.CurrentCulture);
        SmartSymbolsPositionComboBox.SelectedItem = SmartSymbolsPositionComboBox.Items.Cast<ComboBoxItem>()
                                                        .FirstOrDefault(i => (string)i.Tag == smart.Position)
                                                    ?? SmartSymbolsPositionComboBox.Items[0];

        // The braces only limit the scope of sp to the speech controls.
        _settings.Speech ??= new SpeechSettings();
        {
            var sp = _settings.Speech;
            SpeechCaptionsCheckBox.IsChecked = sp.Captions;
            SpeechCaptionLangComboBox.SelectedItem = SpeechCaptionLangComboBox.Items.Cast<ComboBoxItem>()
                                                         .FirstOrDefault(i => (string)i.Tag == sp.CaptionLanguage)
                                                     ?? SpeechCaptionLangComboBox.Items[0];
            SpeechDubCheckBox.IsChecked = sp.Dub;
            SpeechDubLangComboBox.SelectedItem = SpeechDubLangComboBox.Items.Cast<ComboBoxItem>()
                                                     .FirstOrDefault(i => (string)i.Tag == sp.DubLanguage)
                                                 ?? SpeechDubLangComboBox.Items[0];
            // The voice list is cleared before it is rebuilt from DubVoice.Defaults, so loading
            // again does not add duplicate entries. Each item's Tag holds the voice Id, and that
            // Id is matched against sp.DubVoice.
            SpeechVoiceComboBox.Items.Clear();
            foreach (DubVoice v in DubVoice.Defaults)
            {
                // Only the Gender value "erkek" gets the first label prefix. Every other value,
                // including null, gets the second one.
                SpeechVoiceComboBox.Items.Add(new ComboBoxItem { Content = (v.Gender == "erkek" ? "Erkek: " : "Kadın: ") + v.Name, Tag = v.Id });
            }
            SpeechVoiceComboBox.SelectedItem = SpeechVoiceComboBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == sp.DubVoice) ?? SpeechVoiceComboBox.Items[0];
            SpeechDuckTextBox.Text = sp.DubDuckDb.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
        }

        _settings.Redundancy ??= new RedundancySettings();
        // Exactly one radio ends up checked. Any role other than "ana" or "yedek", including null,
        // checks the none radio.
        RedRoleNoneRadio.IsChecked = _settings.Redundancy.Role != "ana" && _settings.Redundancy.Role != "yedek";
        RedRoleMainRadio.IsChecked = _settings.Redundancy.Role == "ana";
        RedRoleBackupRadio.IsChecked = _settings.Redundancy.Role == "yedek";
        RedMainAddressTextBox.Text = _settings.Redundancy.MainAddress ?? "";
        RedPortTextBox.Text = _settings.Redundancy.Port.ToString(System.Globalization.CultureInfo.CurrentCulture);
        RedKeyTextBox.Text = _settings.Redundancy.PairingKey ?? "";
        RedTakeoverTextBox.Text = _settings.Redundancy.TakeoverSeconds.ToString(System.Globalization.CultureInfo.CurrentCulture);
        RedDriftTextBox.Text = _settings.Redundancy.MaxDriftSeconds.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        RedMirrorOverlaysCheckBox.IsChecked = _settings.Redundancy.MirrorOverlays;

        LimiterEnabledCheckBox.IsChecked = _settings.Loudness.LimiterEnabled;
        LimiterCeilingTextBox.Text = _settings.Loudness.LimiterCeilingDb.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
        AnnouncerDeviceComboBox.Text = _settings.Loudness.AnnouncerDevice ?? "";
        AnnouncerGainTextBox.Text = _settings.Loudness.AnnouncerGainDb.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
        DuckEnabledCheckBox.IsChecked = _settings.Loudness.DuckEnabled;
        DuckDepthTextBox.Text = _settings.Loudness.DuckDepthDb.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
        DuckThresholdTextBox.Text = _settings.Loudness.DuckThresholdDb.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
        DuckReleaseTextBox.Text = _settings.Loudness.DuckReleaseMs.ToString(System.Globalization.CultureInfo.CurrentCulture);

        MulticorderFolderTextBox.Text = _settings.Multicorder.OutputFolder ?? "";
        MulticorderProgramCheckBox.IsChecked = _settings.Multicorder.RecordProgram;
        MulticorderCleanProgramCheckBox.IsChecked = _settings.Multicorder.RecordCleanProgram;
        MulticorderCameraCheckBox.IsChecked = _settings.Multicorder.RecordCamera;
        MulticorderNdiCheckBox.IsChecked = _settings.Multicorder.RecordNdi;
        MulticorderBitrateTextBox.Text = _settings.Multicorder.BitrateKbps.ToString();
        MulticorderHalfFrameRateCheckBox.IsChecked = _settings.Multicorder.HalfFrameRate;

        // The handler is detached while the collection is cleared and refilled, so the individual
        // adds do not raise StreamExtraTargets_CollectionChanged. After it is reattached, the
        // empty-list text is refreshed once by the explicit call at the end.
        _streamExtraTargets.CollectionChanged -= StreamExtraTargets_CollectionChanged;
        _streamExtraTargets.Clear();
        foreach (StreamTarget? target in _settings.Stream.ExtraTargets ?? new List<StreamTarget>())
        {
            // Null entries in the stored list are skipped, so they never reach the UI collection.
            if (target is null)
            {
                continue;
            }

            // Each target is copied into a new object with null strings replaced by empty ones. UI
            // edits therefore change these copies, not the objects in
            // _settings.Stream.ExtraTargets.
            _streamExtraTargets.Add(new StreamTarget
            {
                Name = target.Name ?? "",
                Url = target.Url ?? "",
                Enabled = target.Enabled,
                StreamKey = target.StreamKey ?? "",
                Codec = target.Codec ?? "",
                Resolution = target.Resolution ?? "",
                BitrateKbps = target.BitrateKbps
            });
        }

        _streamExtraTargets.CollectionChanged += StreamExtraTargets_CollectionChanged;
        StreamExtraTargetsItemsControl.ItemsSource = _streamExtraTargets;
        UpdateStreamExtraTargetsEmptyText();
    }

    private void RedNewKeyButton_Click(object sender, RoutedEventArgs e)
    {
        // Confirmation is asked only when the box already holds a non-blank key; an empty box gets
        // a new key straight away. Any answer other than Yes leaves the old key in place.
        if (!string.IsNullOrWhiteSpace(RedKeyTextBox.Text)
            && Views.Common.AppMessageBox.Show("Yeni anahtar üretilirse karşı bilgisayara da aynı anahtar girilmelidir. Devam edilsin mi?", "Eşleme anahtarı",
                       MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        RedKeyTextBox.Text = Redundancy.NewPairingKey();
    }

    private async void AnnouncerListButton_Click(object sender, RoutedEventArgs e)
    {
        // Device listing goes through the owning MainWindow. If the owner is not a MainWindow, the
        // click does nothing.
        if (Owner is not MainWindow main)
        {
            return;
        }

        // The button stays disabled while the await runs, so clicks cannot start overlapping
        // lists. The finally block re-enables it after an exception or an early return.
        AnnouncerListButton.IsEnabled = false;
        try
        {
            // The current text is captured before Items is cleared, so the device the user typed
            // or chose survives the rebuild.
            var secili = AnnouncerDeviceComboBox.Text ?? "";
            var devices = await main.ListAudioInputDevicesAsync();
            AnnouncerDeviceComboBox.Items.Clear();
            foreach (string device in devices)
            {
                AnnouncerDeviceComboBox.Items.Add(device);
            }

            // A previous non-empty choice is kept even when it is not in the new list. Otherwise
            // the first device is chosen, or empty text when there are no devices.
            AnnouncerDeviceComboBox.Text = secili.Length > 0 ? secili : (devices.FirstOrDefault() ?? "");
            // With no devices, a message is shown and the dropdown is not opened.
            if (devices.Count == 0)
            {
                Views.Common.AppMessageBox.Show("Bu bilgisayarda ses girişi bulunamadı.", "Anons mikrofonu");
                return;
            }

            AnnouncerDeviceComboBox.IsDropDownOpen = true;
        }
        finally
        {
            AnnouncerListButton.IsEnabled = true;
        }
    }
}
