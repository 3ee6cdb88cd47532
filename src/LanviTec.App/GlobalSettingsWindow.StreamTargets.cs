/*
 * Copies the audio, subtitle, smart-symbol, speech, redundancy, multicorder and extra-stream
 * controls back into `_settings`, clamping each number to a range and falling back to a default
 * when the text cannot be parsed. Extra stream targets live in the `_streamExtraTargets`
 * collection, which the add and remove buttons edit and the password boxes feed with stream keys.
 * When settings are read, rows whose name and URL are both blank are dropped, and the remaining
 * text fields are trimmed; a blank key, codec or resolution becomes null, and a positive bitrate
 * is clamped to 200–50000 while zero or a negative value becomes 0. Helpers here parse numbers
 * from either comma or dot input, select or insert combo box items, list monitors, and open
 * folders or file and folder pickers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Core.Devices;
using LanviTec.App.Core.Dil;
using LanviTec.App.Core.Playout;
using Microsoft.Win32;
using LanviTec.App.Views.Common;

namespace LanviTec.App
{
    public partial class GlobalSettingsWindow : Window
    {
        // ---------- Ses ----------
        private void ReadLoudnessMulticorderAndExtraTargetsFromUi()
        {
            // The `??=` lines create any missing section first, so the writes below never run
            // against null; `Stream` is needed at the end for `ExtraTargets`.
            _settings.Loudness ??= new AudioLoudnessSettings();
            _settings.Multicorder ??= new MulticorderSettings();
            _settings.Stream ??= new StreamSettings();

            _settings.Loudness.NormalizeEnabled = LoudnessNormalizeCheckBox.IsChecked == true;
            // Each item's `Tag` holds an invariant-culture number such as "-23". With no
            // selection, a non-string tag or an unparsable tag, the target falls back to -23.
            _settings.Loudness.TargetLufs = LoudnessTargetComboBox.SelectedItem is ComboBoxItem targetItem
                && targetItem.Tag is string tag
                && TryParseDecimal(tag, out var target)
                    ? target
                    : -23d;
            // For example, "-0,5" parses as -0.5 and is kept, "2" clamps down to 0, and "abc"
            // falls back to -1.
            _settings.Loudness.MaxTruePeak = TryParseDecimal(LoudnessMaxTruePeakTextBox.Text, out var maxTp)
                ? Math.Clamp(maxTp, -3d, 0d)
                : -1d;

            _settings.Subtitles ??= new SubtitleSettings();
            _settings.SmartSymbols ??= new SmartSymbolSettings();
            var subtitle = _settings.Subtitles;
            var symbols = _settings.SmartSymbols;
            subtitle.Mode = (SubtitleModeComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "kapali";
            subtitle.AutoFind = SubtitleAutoFindCheckBox.IsChecked == true;
            subtitle.Cea608 = SubtitleCea608CheckBox.IsChecked == true;
            subtitle.Teletext = SubtitleTeletextCheckBox.IsChecked == true;
            // Page text "950" clamps to 899, while empty or unparsable text falls back to 888,
            // which is already inside 100–899.
            subtitle.TeletextPage = Math.Clamp(ToInt(SubtitleTeletextPageTextBox.Text, 888), 100, 899);
            // The national option comes from the selected item's tag parsed as an integer, with 3
            // as the fallback when there is no selection or the tag is not numeric.
            subtitle.NationalOption = (SubtitleNationalComboBox.SelectedItem as ComboBoxItem)?.Tag is string nationalTag
                && int.TryParse(nationalTag, out var nationalOption)
                    ? nationalOption
                    : 3;
            subtitle.FontSize = Math.Clamp(ToInt(SubtitleFontSizeTextBox.Text, 46), 20, 120);
            subtitle.BottomPercent = Math.Clamp(ToInt(SubtitleBottomTextBox.Text, 8), 0, 40);
            symbols.Enabled = SmartSymbolsEnabledCheckBox.IsChecked == true;
            symbols.Folder = (SmartSymbolsFolderTextBox.Text ?? "").Trim();
            symbols.StartSeconds = Math.Clamp(ToInt(SmartSymbolsStartTextBox.Text, 10), 1, 600);
            symbols.ReturnSeconds = Math.Clamp(ToInt(SmartSymbolsReturnTextBox.Text, 5), 1, 600);
            // The layer falls back to 585 and is clamped to 11–9999, so "5" is stored as 11.
            symbols.Layer = Math.Clamp(ToInt(SmartSymbolsLayerTextBox.Text, 585), 11, 9999);
            symbols.Position = (SmartSymbolsPositionComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "sol-ust";

            _settings.Speech ??= new SpeechSettings();
            _settings.Speech.Captions = SpeechCaptionsCheckBox.IsChecked == true;
            _settings.Speech.CaptionLanguage = (SpeechCaptionLangComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "tr";
            _settings.Speech.Dub = SpeechDubCheckBox.IsChecked == true;
            _settings.Speech.DubLanguage = (SpeechDubLangComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "en";
            _settings.Speech.DubVoice = (SpeechVoiceComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "kadin-1";
            _settings.Speech.DubDuckDb = TryParseDecimal(SpeechDuckTextBox.Text, out var duck)
                ? Math.Clamp(duck, -40d, 0d)
                : -20d;

            _settings.Redundancy ??= new RedundancySettings();
            // The role comes from the two radio buttons; when neither is checked the role is
            // "bagimsiz".
            _settings.Redundancy.Role = RedRoleMainRadio.IsChecked == true ? "ana"
                : RedRoleBackupRadio.IsChecked == true ? "yedek"
                : "bagimsiz";
            _settings.Redundancy.MainAddress = (RedMainAddressTextBox.Text ?? "").Trim();
            // The port is kept between 1024 and 65535, so "80" is stored as 1024 and empty text as
            // 8770.
            _settings.Redundancy.Port = Math.Clamp(ToInt(RedPortTextBox.Text, 8770), 1024, 65535);
            _settings.Redundancy.PairingKey = Redundancy.NormalizeKey(RedKeyTextBox.Text);
            _settings.Redundancy.TakeoverSeconds = Math.Clamp(ToInt(RedTakeoverTextBox.Text, 5), 2, 60);
            // The drift clamps to 0.08–5 seconds, so "0,05" is stored as 0.08; unparsable text
            // gives 0.25.
            _settings.Redundancy.MaxDriftSeconds = TryParseDecimal(RedDriftTextBox.Text, out var drift)
                ? Math.Clamp(drift, 0.08d, 5d)
                : 0.25d;
            _settings.Redundancy.MirrorOverlays = RedMirrorOverlaysCheckBox.IsChecked == true;

            _settings.Loudness.LimiterEnabled = LimiterEnabledCheckBox.IsChecked == true;
            _settings.Loudness.LimiterCeilingDb = TryParseDecimal(LimiterCeilingTextBox.Text, out var ceiling)
                ? Math.Clamp(ceiling, -20d, 0d)
                : -1d;
            var announcerDevice = (AnnouncerDeviceComboBox.Text ?? "").Trim();
            // The typed device name is stored only when `AudioRouting.AnnouncerPlayCommand`
            // returns a non-null command for it at 0 dB gain; otherwise an empty string is saved.
            _settings.Loudness.AnnouncerDevice = AudioRouting.AnnouncerPlayCommand(announcerDevice, 0d) != null
                ? announcerDevice : "";
            _settings.Loudness.AnnouncerGainDb = TryParseDecimal(AnnouncerGainTextBox.Text, out var aGain)
                ? Math.Clamp(aGain, -20d, 20d)
                : 0d;
            _settings.Loudness.DuckEnabled = DuckEnabledCheckBox.IsChecked == true;
            _settings.Loudness.DuckDepthDb = TryParseDecimal(DuckDepthTextBox.Text, out var dDepth)
                ? Math.Clamp(dDepth, -40d, 0d)
                : -15d;
            // The ducking threshold is clamped to -80 to -10 dB, so "-5" is stored as -10 and
            // unparsable text as -45.
            _settings.Loudness.DuckThresholdDb = TryParseDecimal(DuckThresholdTextBox.Text, out var dThr)
                ? Math.Clamp(dThr, -80d, -10d)
                : -45d;
            _settings.Loudness.DuckReleaseMs = Math.Clamp(ToInt(DuckReleaseTextBox.Text, 600), 50, 5000);

            // ---------- Çoklu kayıt ----------
            var multicorderFolder = (MulticorderFolderTextBox.Text ?? "").Trim();
            // An empty folder is stored as null rather than "".
            _settings.Multicorder.OutputFolder = multicorderFolder.Length == 0 ? null : multicorderFolder;
            _settings.Multicorder.RecordProgram = MulticorderProgramCheckBox.IsChecked == true;
            _settings.Multicorder.RecordCleanProgram = MulticorderCleanProgramCheckBox.IsChecked == true;
            _settings.Multicorder.RecordCamera = MulticorderCameraCheckBox.IsChecked == true;
            _settings.Multicorder.RecordNdi = MulticorderNdiCheckBox.IsChecked == true;
            // Bitrate falls back to 20000 and is kept between 1000 and 200000, so "500" is stored
            // as 1000.
            _settings.Multicorder.BitrateKbps = Math.Clamp(ToInt(MulticorderBitrateTextBox.Text, 20000), 1000, 200000);
            _settings.Multicorder.HalfFrameRate = MulticorderHalfFrameRateCheckBox.IsChecked == true;

            // ---------- İlave yayın hedefleri ----------
            _settings.Stream.ExtraTargets = _streamExtraTargets
                .Where(target => !string.IsNullOrWhiteSpace(target.Name) || !string.IsNullOrWhiteSpace(target.Url))
                .Select(target => new StreamTarget
                {
                    Name = (target.Name ?? "").Trim(),
                    Url = (target.Url ?? "").Trim(),
                    Enabled = target.Enabled,
                    StreamKey = string.IsNullOrWhiteSpace(target.StreamKey) ? null : target.StreamKey.Trim(),
                    Codec = string.IsNullOrWhiteSpace(target.Codec) ? null : target.Codec.Trim(),
                    Resolution = string.IsNullOrWhiteSpace(target.Resolution) ? null : target.Resolution.Trim(),
                    BitrateKbps = target.BitrateKbps > 0 ? Math.Clamp(target.BitrateKbps, 200, 50000) : 0
                })
                .ToList();
        }

        /// <summary>
        /// `PasswordBox.Password` cannot be data-bound, so the key is copied in from the row's
        /// `StreamTarget` when the box loads. The write is skipped when the values already match,
        /// because setting `Password` raises `PasswordChanged`.
        /// </summary>
        private void ExtraTargetKey_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox box
                && box.DataContext is StreamTarget target
                && box.Password != (target.StreamKey ?? ""))
            {
                box.Password = target.StreamKey ?? "";
            }
        }

        /// <summary>
        /// Every edit is pushed straight into the bound target. An empty box stores "", which
        /// becomes null only when settings are read back.
        /// </summary>
        private void ExtraTargetKey_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox box && box.DataContext is StreamTarget target)
            {
                target.StreamKey = box.Password;
            }
        }

        private static readonly string[] AllowedStreamTargetPrefixes = { "rtmp://", "rtmps://", "srt://", "udp://" };

        /// <summary>
        /// `index` also counts blank rows, so the label matches the row's position in the list; for
        /// example, a third row named "YT" with no URL yields "3. hedef (YT): adres boş.". An empty
        /// list returns an empty problem list.
        /// </summary>
        private List<string> ValidateStreamExtraTargets()
        {
            var problems = new List<string>();
            var index = 0;
            foreach (var target in _streamExtraTargets)
            {
                index++;
                var name = (target.Name ?? "").Trim();
                var url = (target.Url ?? "").Trim();
                if (name.Length == 0 && url.Length == 0)
                {
                    continue;
                }
                var label = name.Length > 0 ? $"{index}. hedef ({name})" : $"{index}. hedef";
                if (url.Length == 0)
                {
                    problems.Add(label + ": adres boş.");
                    continue;
                }
                var validScheme = AllowedStreamTargetPrefixes.Any(prefix =>
                    url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && url.Length > url.IndexOf("://", StringComparison.Ordinal) + 3);
                if (!validScheme || url.Any(char.IsWhiteSpace))
                {
                    problems.Add(label + ": adres rtmp://, rtmps://, srt:// ya da udp:// ile başlamalı ve boşluk içermemeli.");
                }
            }
            return problems;
        }

        /// <summary>
        /// Existing items match within 0.05 LUFS, so -23.02 selects the "-23" item. Otherwise a
        /// custom item is appended whose content uses the current culture and whose tag uses the
        /// invariant culture, so `TryParseDecimal` can read it back; for -16.5 this shows "-16,5
        /// LUFS (özel)" under a comma culture with the tag "-16.5".
        /// </summary>
        private void SelectLoudnessTarget(double lufs)
        {
            foreach (var child in LoudnessTargetComboBox.Items)
            {
                if (child is ComboBoxItem item
                    && item.Tag is string tag
                    && TryParseDecimal(tag, out var itemLufs)
                    && Math.Abs(itemLufs - lufs) < 0.05d)
                {
                    LoudnessTargetComboBox.SelectedItem = item;
                    return;
                }
            }

            var newItem = new ComboBoxItem
            {
                Content = lufs.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " LUFS (özel)",
                Tag = lufs.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
            };
            LoudnessTargetComboBox.Items.Add(newItem);
            LoudnessTargetComboBox.SelectedItem = newItem;
        }

        /// <summary>
        /// Commas become dots before invariant parsing, so "-1,5" reads as -1.5. Because
        /// `NumberStyles.Float` has no thousands flag, "1,000" becomes "1.000" and parses as 1.
        /// </summary>
        private static bool TryParseDecimal(string? text, out double value)
        {
            return double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        // ---------- Diğer hedefler listesi ----------
        private void StreamExtraTargets_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Fires on every add or remove, keeping the empty-list placeholder in step with
            // `_streamExtraTargets`.
            UpdateStreamExtraTargetsEmptyText();
        }

        private void UpdateStreamExtraTargetsEmptyText()
        {
            StreamExtraTargetsEmptyText.Visibility = _streamExtraTargets.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void AddStreamExtraTargetButton_Click(object sender, RoutedEventArgs e)
        {
            // New rows start enabled but blank. If left blank, validation skips them and reading
            // settings drops them.
            _streamExtraTargets.Add(new StreamTarget { Name = "", Url = "", Enabled = true });
        }

        private void RemoveStreamExtraTargetButton_Click(object sender, RoutedEventArgs e)
        {
            // Each row's remove button has that row's `StreamTarget` as its `DataContext`.
            if (sender is FrameworkElement element && element.DataContext is StreamTarget target)
            {
                _streamExtraTargets.Remove(target);
            }
        }

        private void SelectMulticorderFolderButton_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = Ceviri.T("Çoklu kayıt klasörünü seçin"),
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true
            };
            // The dialog is preselected only when the current text names an existing directory.
            if (!string.IsNullOrWhiteSpace(MulticorderFolderTextBox.Text) && Directory.Exists(MulticorderFolderTextBox.Text))
            {
                dialog.SelectedPath = MulticorderFolderTextBox.Text;
            }
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                MulticorderFolderTextBox.Text = dialog.SelectedPath;
            }
        }

        // ---------- Güvenlik dolgusu ----------
        private void SelectSafetyFillerFileButton_Click(object sender, RoutedEventArgs e)
        {
            // The filter is passed through `Ceviri.T`, so a translated string must keep the
            // pipe-separated description and pattern pairs.
            var dialog = new OpenFileDialog
            {
                Title = Ceviri.T("Dolgu videosunu seçin"),
                Filter = Ceviri.T("Video dosyaları|*.mp4;*.mov;*.mxf;*.mkv;*.avi;*.ts;*.m2ts;*.webm;*.mpg;*.mpeg;*.wmv|Tüm dosyalar|*.*")
            };
            if (dialog.ShowDialog(this) == true)
            {
                SafetyFillerPathTextBox.Text = dialog.FileName;
            }
        }

        private void SelectSafetyFillerFolderButton_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = Ceviri.T("Dolgu videolarının bulunduğu klasörü seçin")
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The same text box holds either a single filler file or a folder of fillers,
                // depending on which button was used.
                SafetyFillerPathTextBox.Text = dialog.SelectedPath;
            }
        }

        private void ClearSafetyFillerButton_Click(object sender, RoutedEventArgs e)
        {
            SafetyFillerPathTextBox.Text = "";
        }

        private void OpenAsRunLogFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // As-run logs are kept in the "yayin-kaydi" subfolder of the logs directory.
            OpenFolderInExplorer(Path.Combine(AppPaths.LogsDirectory, "yayin-kaydi"));
        }

        private void OpenAppLogFolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderInExplorer(AppPaths.AppLogDirectory);
        }

        private static void OpenFolderInExplorer(string folder)
        {
            try
            {
                // The directory is created first so Explorer opens an existing folder even before
                // any log has been written. Any failure, in creation or in launching Explorer, is
                // caught and shown in a message box instead of propagating.
                Directory.CreateDirectory(folder);
                // The path is wrapped in quotes so folders containing spaces reach Explorer as one
                // argument.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + folder + "\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("Klasör açılamadı:\n" + ex.Message, "Klasör");
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // In WPF, setting `DialogResult` closes a window opened with `ShowDialog` and returns
            // false to the caller.
            DialogResult = false;
        }

        /// <summary>
        /// The order of preference is the selected item's content, then non-blank typed text, then
        /// `fallback`. A selected item with null content also yields `fallback`.
        /// </summary>
        private string GetComboBoxText(ComboBox comboBox, string fallback = "")
        {
            if (comboBox.SelectedItem is ComboBoxItem item)
            {
                return item.Content?.ToString() ?? fallback;
            }

            if (!string.IsNullOrWhiteSpace(comboBox.Text))
            {
                return comboBox.Text;
            }

            return fallback;
        }

        /// <summary>
        /// Items match on the exact content string. A non-blank value missing from a non-editable
        /// box is appended as a new item and selected, while an editable box, or a blank value,
        /// only sets `Text`.
        /// </summary>
        private void SetComboBoxText(ComboBox comboBox, string value)
        {
            foreach (var child in comboBox.Items)
            {
                if (child is ComboBoxItem item && item.Content?.ToString() == value)
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }

            if (!string.IsNullOrWhiteSpace(value) && !comboBox.IsEditable)
            {
                var newItem = new ComboBoxItem { Content = value };
                comboBox.Items.Add(newItem);
                comboBox.SelectedItem = newItem;
                return;
            }

            comboBox.Text = value;
        }

        /// <summary>
        /// The saved monitor number is reselected when present, otherwise the last monitor is
        /// chosen; with no monitors the selection becomes null. When no connected monitor has the
        /// saved number, the info text adds a note that the selected monitor will be used on save.
        /// </summary>
        private void LoadFullscreenMonitors(int selectedNumber)
        {
            var monitors = MonitorList.GetMonitors();
            FullscreenMonitorComboBox.Items.Clear();
            foreach (var monitor in monitors)
            {
                FullscreenMonitorComboBox.Items.Add(monitor);
            }
            FullscreenMonitorComboBox.SelectedItem = monitors.FirstOrDefault(m => m.Number == selectedNumber) ?? monitors.LastOrDefault();

            FullscreenMonitorInfoText.Text =
                $"Bağlı monitör sayısı: {monitors.Count}. 1 numara ana ekrandır, diğerleri soldan sağa sıralanır."
                + (monitors.All(m => m.Number != selectedNumber) ? $"\nKayıtlı monitör ({selectedNumber}) şu an bağlı değil; kaydederseniz seçili monitör kullanılır." : "");
        }

        public bool ChannelVideoModeChanged { get; private set; }

        /// <summary>
        /// Parsing runs in two passes. The first uses the current culture with sign and thousands
        /// separators, so "-5" gives -5. If that fails, dots, commas and spaces are stripped and
        /// the text is parsed again, so "20.000" under a comma-grouping culture becomes 20000.
        /// Anything still unparsable returns `fallback`.
        /// </summary>
        private int ToInt(string? value, int fallback)
        {
            var clean = (value ?? "").Trim();
            if (int.TryParse(
                    clean,
                    NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands,
                    CultureInfo.CurrentCulture,
                    out var parsed))
            {
                return parsed;
            }

            if (int.TryParse(clean.Replace(".", "").Replace(",", "").Replace(" ", ""), out parsed))
            {
                return parsed;
            }

            return fallback;
        }
    }
}
