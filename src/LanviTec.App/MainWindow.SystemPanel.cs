/*
 * Drives a system panel with three views, alarm history, program log and as-run log, and the top
 * bar's outputs and tools popups. Switching tabs sets `_systemPanelView`, adjusts which controls
 * are visible, rebuilds the date combo box from the dated files on disk and forces a reload.
 * Reloading reads the selected day's files on a worker thread and stores the lines or rows in
 * fields. `ApplySystemFilter` filters those in memory and shows them newest first. A timer
 * re-reads only today's files, and only when a signature built from their size and write time has
 * changed. A separate 700 ms timer rebuilds the outputs menu, but only when the set of active
 * outputs or their fault state changes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace LanviTec.App;

public partial class MainWindow : Window
{
        /// <summary>
        /// Handles the Checked event of all three tabs and does nothing while any of these named
        /// controls is still null. The order matters: the chrome and date list depend on the view
        /// chosen here, and the forced refresh reads whatever day the date list selects.
        /// </summary>
        private void SystemTab_Checked(object sender, RoutedEventArgs e)
        {
            if (SystemLogDateComboBox == null || SystemAsRunDataGrid == null || SystemEmptyText == null)
                return;
            // AppLog wins if its tab is checked, then AsRun; any other state falls back to
            // AlarmHistory.
            _systemPanelView = SystemTabAppLog?.IsChecked == true ? SystemPanelView.AppLog
                : SystemTabAsRun?.IsChecked == true ? SystemPanelView.AsRun : SystemPanelView.AlarmHistory;
            UpdateSystemPanelChrome();
            FillSystemDateList();
            RefreshSystemPanel(true);
        }

        private void UpdateSystemPanelChrome()
        {
            if (SystemLogDateComboBox == null)
                return;
            // True for both AppLog and AsRun, which share the date picker, filter box and refresh
            // button.
            bool logPanel = _systemPanelView != SystemPanelView.AlarmHistory;
            var logVis = logPanel ? Visibility.Visible : Visibility.Collapsed;
            SystemLogDateComboBox.Visibility = logVis;
            SystemLogFilterTextBox.Visibility = logVis;
            SystemLogFilterLabel.Visibility = logVis;
            SystemRefreshButton.Visibility = logVis;
            SystemClearAlarmsButton.Visibility = logPanel ? Visibility.Collapsed : Visibility.Visible;

            AlarmHistoryListBox.Visibility = _systemPanelView == SystemPanelView.AlarmHistory ? Visibility.Visible : Visibility.Collapsed;
            SystemAppLogListBox.Visibility = _systemPanelView == SystemPanelView.AppLog ? Visibility.Visible : Visibility.Collapsed;
            SystemAsRunDataGrid.Visibility = _systemPanelView == SystemPanelView.AsRun ? Visibility.Visible : Visibility.Collapsed;
            // Hidden here; ApplySystemFilter shows it again once it knows the filtered result is
            // empty.
            SystemEmptyText.Visibility = Visibility.Collapsed;
        }

        private void FillSystemDateList()
        {
            // Alarm history has no dated files, so its list is left untouched.
            if (_systemPanelView == SystemPanelView.AlarmHistory)
                return;
            // While this flag is set, SystemLogDateComboBox_SelectionChanged ignores the selection
            // changes caused by replacing ItemsSource and SelectedItem, so refilling does not
            // trigger a second load.
            _systemDateListUpdating = true;
            try
            {
                var previous = (SystemLogDateComboBox.SelectedItem as Models.SystemLogDay)?.Date;
                var days = _systemPanelView == SystemPanelView.AppLog ? FindAppLogDays() : FindAsRunDays();
                SystemLogDateComboBox.ItemsSource = days;
                // Keeps the previously chosen day if it still exists, otherwise takes the first
                // entry, which is the newest because both finders sort descending; with no
                // previous selection nothing matches and the newest is used.
                SystemLogDateComboBox.SelectedItem =
                    days.FirstOrDefault(d => d.Date == previous) ?? days.FirstOrDefault();
            }
            finally
            {
                // Reset in finally so a failure while listing cannot leave selection handling
                // disabled.
                _systemDateListUpdating = false;
            }
        }

        /// <summary>Program günlüğü dosyaları (selvabex-playout-YYYYMMDD.log) gün gün gruplanır.</summary>
        private static List<Models.SystemLogDay> FindAppLogDays()
        {
            var days = new List<Models.SystemLogDay>();
            try
            {
                // A missing folder yields an empty list, which later shows "no record files yet".
                if (!Directory.Exists(Helpers.AppPaths.AppLogDirectory))
                    return days;
                // Files whose names do not carry a valid yyyyMMdd date after the prefix get a null
                // Date and are dropped.
                var dated = Directory.GetFiles(Helpers.AppPaths.AppLogDirectory, "selvabex-playout-*.log")
                    .Select(f => new { File = f, Date = ParseDate(Path.GetFileNameWithoutExtension(f), "selvabex-playout-", "yyyyMMdd") })
                    .Where(x => x.Date != null);
                // Grouping by date merges suffixed files such as prefix+date+"_01" with the plain
                // file of that day into one entry; days run newest first and each day's files in
                // case-insensitive name order.
                foreach (var g in dated.GroupBy(x => x.Date!.Value).OrderByDescending(g => g.Key))
                    days.Add(new Models.SystemLogDay(g.Key, g.Select(x => x.File).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()));
            }
            catch (Exception ex) { Core.Logging.AppLog.Warn(ex, "Program günlüğü dosyaları listelenemedi."); }
            // After an exception, the days added before the failure are still returned.
            return days;
        }

        /// <summary>Yayın kayıt dosyaları (yyyy-MM-dd.tsv) doğrudan gün listesi.</summary>
        private static List<Models.SystemLogDay> FindAsRunDays()
        {
            var days = new List<Models.SystemLogDay>();
            try
            {
                // As-run files are expected directly as yyyy-MM-dd.tsv, one file per entry.
                if (!Directory.Exists(AsRunDirectory))
                    return days;
                foreach (var f in Directory.GetFiles(AsRunDirectory, "*.tsv"))
                {
                    var d = ParseDate(Path.GetFileNameWithoutExtension(f), "", "yyyy-MM-dd");
                    if (d != null)
                        days.Add(new Models.SystemLogDay(d.Value, new List<string> { f }));
                }
            }
            catch (Exception ex) { Core.Logging.AppLog.Warn(ex, "Yayın kaydı dosyaları listelenemedi."); }
            // Sorted descending so the first entry, the default selection, is the newest day.
            return days.OrderByDescending(d => d.Date).ToList();
        }

        /// <summary>Dosya adından tarihi çıkarır: "p-" ve "_01" gibi ekler göz önüne alınır.</summary>
        private static DateTime? ParseDate(string name, string prefix, string format)
        {
            // An empty prefix always matches, so the as-run finder parses the whole name.
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return null;
            var rest = name.Substring(prefix.Length);
            int us = rest.IndexOf('_');
            // Only text before the first underscore is parsed, so "…_01" suffixes are ignored; an
            // underscore at position 0 is kept and makes the parse fail.
            if (us > 0)
                rest = rest.Substring(0, us);
            // Exact invariant-culture parsing, so any extra character returns null instead of a
            // guessed date.
            return DateTime.TryParseExact(rest, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d : null;
        }

        private void SystemLogDateComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Set while FillSystemDateList replaces the list; see there.
            if (_systemDateListUpdating)
                return;
            RefreshSystemPanel(true);
        }

        private void SystemLogFilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only re-filters the lines already in memory; no file is read.
            ApplySystemFilter(true);
        }

        private void SystemRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Re-scans the folder first so days created since the last scan appear, then forces a
            // reload even when the signature is unchanged.
            FillSystemDateList();
            RefreshSystemPanel(true);
        }

        private void SystemOpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // Every view except AsRun, including alarm history, opens the program log folder.
            OpenFolder(_systemPanelView == SystemPanelView.AsRun ? AsRunDirectory : Helpers.AppPaths.AppLogDirectory);
        }

        /// <summary>
        /// Alarm history lives only in memory, so clearing it here discards it for good.
        /// </summary>
        private void ClearAlarmHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            _alarmHistoryItems.Clear();
            SystemAlarmText.Text = "";
        }

        private static void OpenFolder(string folder)
        {
            try
            {
                // Creating the folder first means Explorer opens an existing folder even before
                // any log was written; this does nothing if it already exists.
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + folder + "\"", UseShellExecute = true });
            }
            catch (Exception ex) { Core.Logging.AppLog.Warn(ex, "Klasör açılamadı: " + folder); }
        }

        private void SystemPanelTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Polling is skipped for alarm history and while the "sistem" panel is hidden, so
                // no file I/O happens in the background.
                if (_systemPanelView == SystemPanelView.AlarmHistory || !IsPanelShown("sistem")) return;
                var day = (SystemLogDateComboBox.SelectedItem as Models.SystemLogDay)?.Date;
                // Past days' files are not expected to change, so only today's selection is
                // re-read.
                if (day != DateTime.Today)
                {
                    // Bugün değilse: liste boşsa yeniden doldur (hiçbir ağır iş yapma)
                    if (SystemLogDateComboBox.Items.Count == 0) FillSystemDateList();
                    return;
                }
                // Non-forced: the files are read only if their size or write time differs from the
                // last load.
                RefreshSystemPanel(false);
            }


            catch (Exception ex)
            {
                Core.Logging.AppLog.Warn(ex, "SİSTEM paneli yenilenemedi.");
            }
        }

        /// <summary>
        /// async void event-style method: `_systemLoading` drops calls that arrive during a load
        /// instead of queuing them, so two reads never overlap. The view and day are captured
        /// before awaiting, so the result goes to the list of the view that started the load.
        /// </summary>
        private async void RefreshSystemPanel(bool force = true)
        {
            if (_systemPanelView == SystemPanelView.AlarmHistory || _systemLoading)
                return;
            // Covers a combo box that was still empty, for example when the log folder did not
            // exist at tab switch.
            if (SystemLogDateComboBox.Items.Count == 0)
                FillSystemDateList();
            var view = _systemPanelView;
            var day = SystemLogDateComboBox.SelectedItem as Models.SystemLogDay;
            if (day == null)
            {
                // With no day selected, both lists and the signature are cleared so the empty
                // message shows and the next load always reads.
                _systemLogLines = new List<Models.SystemLogLine>();
                _systemAsRunRows = new List<Models.AsRunRow>();
                _systemLoadedSignature = "";
                ApplySystemFilter(false);
                return;
            }
            // E.g. "AppLog|<path>:<length>:<ticks>" for each file of the day; growth of the log
            // file changes length and ticks and thus the signature.
            var signature = view + "|" + string.Join("|", day.Files.Select(FileSignature));
            if (!force && signature == _systemLoadedSignature)
                return;
            _systemLoading = true;
            try
            {
                if (view == SystemPanelView.AppLog)
                {
                    // Reading runs on the thread pool; the await resumes on the UI thread, so the
                    // lines below can touch controls.
                    _systemLogLines = await Task.Run(() => ReadAppLogLines(day.Files));
                }
                else
                {
                    _systemAsRunRows = await Task.Run(() => ReadAsRunRows(day.Files));
                }
                // Stored only after a successful read, so a failed read is retried on the next
                // tick.
                _systemLoadedSignature = signature;
                ApplySystemFilter(true);
            }
            catch (Exception ex)
            {
                // On failure the previous lines or rows stay displayed.
                Core.Logging.AppLog.Warn(ex, "Kayıt dosyası okunamadı.");
            }
            finally
            {
                _systemLoading = false;
            }
        }

        private static string FileSignature(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                // A missing file contributes just its path, so the signature changes when the file
                // appears.
                return fi.Exists ? $"{path}:{fi.Length}:{fi.LastWriteTimeUtc.Ticks}" : path;
            }
            catch
            {
                return path;
            }
        }

        /// <summary>Dosyayı başka süreçlerin de açık tutabileceği biçimde okur; çok büyükse sonu.</summary>
        private static string ReadShared(string path, long maxBytes)
        {
            // ReadWrite and Delete sharing let this open a file that the logging process still has
            // open for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            bool truncated = false;
            if (fs.Length > maxBytes)
            {
                // For a file larger than maxBytes only the last maxBytes bytes are read, e.g. a
                // 1500-byte file with a limit of 1000 is read from byte 500 on.
                fs.Seek(-maxBytes, SeekOrigin.End);
                truncated = true;
            }
            // The encoding is UTF-8; a byte order mark can only be detected when reading starts at
            // the file's beginning.
            using var sr = new StreamReader(fs, Encoding.UTF8, true);
            string text = sr.ReadToEnd();
            if (truncated)
            {
                // The seek usually lands mid-line (possibly mid-character), so everything up to
                // the first newline is dropped; without a newline the whole tail is kept. A notice
                // line is put in front instead.
                int nl = text.IndexOf('\n');
                text = "… (dosyanın yalnızca son kısmı gösteriliyor)\n" + (nl >= 0 ? text.Substring(nl + 1) : text);
            }
            return text;
        }

        /// <summary>Program günlüğünü satırlara böler; satır düzeyine göre renklendirir.</summary>
        private static List<Models.SystemLogLine> ReadAppLogLines(List<string> files)
        {
            var lines = new List<Models.SystemLogLine>();
            // Declared outside both loops so lines without a header, such as stack trace lines,
            // keep the colour of the last header line, even across files.
            var brush = LogInfoBrush;
            foreach (var file in files)
            {
                if (!File.Exists(file)) continue;
                foreach (var raw in ReadShared(file, MaxLogBytesToShow).Split('\n'))
                {
                    // Splitting on '\n' alone and trimming '\r' handles both CRLF and LF files.
                    var text = raw.TrimEnd('\r');
                    if (text.Length == 0) continue;
                    // Biçim: 2026-07-28 12:34:56.789 [INF] ...
                    if (text.Length > 25 && text[4] == '-' && text[24] == '[')
                    {
                        var tag = text.Substring(25, Math.Min(3, text.Length - 25));
                        // ERR and FTL are shown as errors, WRN as warnings; any other tag resets
                        // to the info colour.
                        brush = tag switch { "ERR" or "FTL" => LogErrorBrush, "WRN" => LogWarnBrush, _ => LogInfoBrush };
                    }
                    lines.Add(new Models.SystemLogLine(text, brush));
                }
            }
            return lines;
        }

        private static List<Models.AsRunRow> ReadAsRunRows(List<string> files)
        {
            var rows = new List<Models.AsRunRow>();
            foreach (var file in files)
            {
                if (!File.Exists(file)) continue;
                foreach (var raw in ReadShared(file, MaxLogBytesToShow).Split('\n'))
                {
                    var text = raw.TrimEnd('\r');
                    // Lines starting with the "Tarih" column header are skipped wherever they
                    // occur, so merged files don't repeat it.
                    if (text.Length == 0 || text.StartsWith("Tarih\t", StringComparison.Ordinal))
                        continue;
                    var c = text.Split('\t');
                    // Missing trailing columns read as "" so short lines still form a row.
                    string Col(int i) => i < c.Length ? c[i] : "";
                    // Rows with fewer than three columns have no event and are dropped. Column 0
                    // is never shown.
                    if (c.Length < 3) continue;
                    rows.Add(new Models.AsRunRow
                    {
                        Time = Col(1),
                        Event = Col(2),
                        Title = Col(3),
                        Category = Col(4),
                        Duration = FormatSeconds(Col(5)),
                        File = Col(6),
                        Note = Col(7),
                        EventBrush = AsRunEventBrush(Col(2))
                    });
                }
            }
            return rows;
        }

        /// <summary>TSV'deki ham sn değerini HH:mm:ss yapar (süre sütunlarında).</summary>
        private static string FormatSeconds(string value)
            => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s >= 0
                ? TimeSpan.FromSeconds(Math.Round(s)).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)
                : value;

        /// <summary>Olay sütunundaki değere göre renk.</summary>
        private static System.Windows.Media.SolidColorBrush AsRunEventBrush(string evt) => evt switch
        {
            "YAYINA ÇIKTI" => AsRunStartedBrush,
            "ATLANDI" => AsRunSkippedBrush,
            "DOLGU" => AsRunFillerBrush,
            "TOPARLANDI" => AsRunRecoveredBrush,
            "ARIZA" => AsRunFaultBrush,
            "BİTTİ" => AsRunEndedBrush,
            "GRAFİK YAYINDA" or "GRAFİK KALDIRILDI" => AsRunGraphicBrush,
            "REKLAM BANDI" or "PROMO" => AsRunAdBrush,
            _ => AsRunOtherBrush
        };

        /// <summary>Satırları kayıt gruplarına böler; her grubun içindeki sırayı korur ve grup sırasını tersine çevirir.</summary>
        private static List<Models.SystemLogLine> NewestFirst(List<Models.SystemLogLine> lines)
        {
            // A line starting with a digit and with '-' at positions 4 and 7 opens a new entry;
            // other lines join the entry above them, and lines before the first header form their
            // own group.
            var groups = new List<List<Models.SystemLogLine>>();
            foreach (var line in lines)
            {
                var t = line.Text ?? "";
                bool startsEntry = t.Length >= 10 && char.IsDigit(t[0]) && t[4] == '-' && t[7] == '-';
                if (startsEntry || groups.Count == 0)
                    groups.Add(new List<Models.SystemLogLine>());
                groups[groups.Count - 1].Add(line);
            }
            // Reversing groups rather than lines keeps multi-line entries readable: [A, A-cont, B]
            // becomes [B, A, A-cont].
            groups.Reverse();
            return groups.SelectMany(g => g).ToList();
        }

        private void ApplySystemFilter(bool scrollToEnd)
        {
            if (_systemPanelView == SystemPanelView.AlarmHistory || SystemLogFilterTextBox == null)
                return;
            var filter = SystemLogFilterTextBox.Text.Trim();
            int count;
            if (_systemPanelView == SystemPanelView.AppLog)
            {
                // Filtering happens per line before grouping, so a continuation line stays only if
                // it matches the filter itself.
                var matched = _systemLogLines
                    .Where(l => filter.Length == 0
                                || (l.Text != null && l.Text.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
                    .ToList();
                var ordered = NewestFirst(matched);
                SystemAppLogListBox.ItemsSource = ordered;
                count = ordered.Count;
                if (scrollToEnd && count > 0)
                    SystemAppLogListBox.ScrollIntoView(ordered[0]);
            }
            else
            {
                // Matches any of five text columns case-insensitively; the time column is not
                // searched. Reverse puts the newest row first.
                var matched = _systemAsRunRows
                    .Where(r => filter.Length == 0
                                || r.Title.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                                || r.Event.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                                || r.Category.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                                || r.File.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                                || r.Note.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Reverse()
                    .ToList();
                SystemAsRunDataGrid.ItemsSource = matched;
                count = matched.Count;
                if (scrollToEnd && count > 0)
                    SystemAsRunDataGrid.ScrollIntoView(matched[0]);
            }

            // Distinguishes no dated files at all, no match for the filter, and an empty day.
            SystemEmptyText.Text = SystemLogDateComboBox.Items.Count == 0
                ? "Henüz kayıt dosyası yok."
                : filter.Length > 0 ? "Aramaya uyan kayıt yok." : "Bu gün için kayıt yok.";
            SystemEmptyText.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

    private void StartTopBar()
    {
        // Created once; Background priority keeps these ticks behind input and rendering.
        _topBarTimer ??= new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(700) };
        // Removing before adding keeps exactly one handler attached when StartTopBar is called
        // again.
        _topBarTimer.Tick -= TopBarTimer_Tick;
        _topBarTimer.Tick += TopBarTimer_Tick;
        _topBarTimer.Start();
        // Runs once immediately so the menu is correct without waiting for the first 700 ms tick.
        UpdateActiveOutputs();
    }

    private void TopBarTimer_Tick(object? sender, EventArgs e) => UpdateActiveOutputs();

    /// <summary>
    /// Frozen brushes cannot change and can be shared across threads; the brush passed in is
    /// returned as the base Brush type.
    /// </summary>
    private static Brush Freeze(System.Windows.Media.SolidColorBrush b) { b.Freeze(); return b; }

    /// <summary>
    /// ÇIKIŞLAR menüsünü açık olan çıkışların (stream / NDI / OMT / sanal kamera
    /// / dış çıkış / tam ekran) güncel durumuna göre yeniden kurar. Her tick'te değil yalnızca
    /// durum değişince.
    /// </summary>
    private void UpdateActiveOutputs()
    {
        // Entries are added in a fixed order, which is also the order of the menu buttons; only
        // the stream can be flagged as faulted.
        var active = new List<(string Text, Button Source, bool Faulted)>();
        if (_streamEnabled)
            active.Add(("STREAM", StreamButton, _streamFault));
        if (_ndiOutputEnabled)
            active.Add(("NDI", NdiOutputButton, false));
        if (_omtOutputEnabled)
            active.Add(("OMT", OmtOutputButton, false));
        if (_virtualCameraEnabled)
            active.Add(("SANAL KAMERA", VirtualCameraButton, false));
        if (_externalEnabled)
            active.Add(("EXTERNAL", ExternalButton, false));
        if (_fullscreenEnabled)
            active.Add(("FULLSCREEN", FullscreenButton, false));
        if (_detachedProgramScreenEnabled)
            active.Add(("HARİCİ EKRAN", DetachProgramScreenButton, false));
        if (_rtukRecordEnabled)
            active.Add(("RTÜK KAYIT", RtukRecordButton, false));
        if (_announcerOn)
            active.Add(("ANONS", AnnouncerButton, false));
        if (_speechOn)
            active.Add(("OTO ALTYAZI", AutoCaptionButton, false));
        // Uses the button's current caption, so a caption change counts as a state change and
        // rebuilds the menu.
        if (_multicorderActive)
            active.Add((MulticorderButton.Content?.ToString() ?? "ÇOKLU KAYIT", MulticorderButton, false));

        // E.g. "STREAM!|NDI" for a faulted stream plus NDI; the buttons are rebuilt only when this
        // string differs from the last one.
        var signature = string.Join("|", active.ConvertAll(a => a.Text + (a.Faulted ? "!" : "")));
        if (signature == _activeOutputsSignature)
            return;
        _activeOutputsSignature = signature;

        OutputsCountText.Text = active.Count.ToString();
        // Red badge when at least one output is active, idle colour at zero.
        OutputsCountBadge.Background = active.Count > 0 ? PillRed : BadgeIdle;

        var items = new List<UIElement>();
        foreach (var (text, source, faulted) in active)
        {
            Button btn = new Button
            {
                Style = (Style)FindResource("TitleOutputButtonStyle"),
                Tag = source.Tag,
                Content = text,
                Margin = new Thickness(2, 0, 2, 0),
                ToolTip = faulted ? text + " açık ama sorunlu (yeniden bağlanıyor). Kapatmak için tıklayın." : text + " açık. Kapatmak için tıklayın."
            };
            // The menu button acts as a proxy: it closes the popup and raises Click on the
            // original toolbar button, so that button's own handler turns the output off.
            btn.Click += (_, _) =>
            {
                OutputsPopup.IsOpen = false;
                source.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, source));
            };
            // A faulted output gets a yellow pill with black text instead of the normal active
            // state.
            if (faulted)
            {
                btn.Background = PillYellow;
                btn.Foreground = Brushes.Black;
            }
            else
            {
                SetTopButtonState(btn, true);
            }
            items.Add(btn);
        }
        ActiveOutputsList.ItemsSource = items;
    }

    /// <summary>Popup az önce kapandıysa true (menü butonu tıklamasıyla yeniden açmayı önler).</summary>
    private bool RecentlyClosed() => (DateTime.UtcNow - _topBarPopupClosedAt).TotalMilliseconds < 250;

    private void TopBarPopup_Closed(object? sender, EventArgs e)
        => _topBarPopupClosedAt = DateTime.UtcNow;

    private void OutputsMenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (RecentlyClosed())
            return;
        // Opening one popup closes the other, so at most one is open; repeated clicks toggle it.
        ToolsPopup.IsOpen = false;
        OutputsPopup.IsOpen = !OutputsPopup.IsOpen;
    }

    private void ToolsMenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (RecentlyClosed())
            return;
        // Mirrors OutputsMenuButton_Click with the two popups swapped.
        OutputsPopup.IsOpen = false;
        ToolsPopup.IsOpen = !ToolsPopup.IsOpen;
    }

    /// <summary>
    /// ARAÇLAR popup'ındaki bir öğeye tıklanınca menüyü kapatır.
    /// </summary>
    private void ToolsPopupItem_Click(object sender, RoutedEventArgs e)
    {
        ToolsPopup.IsOpen = false;
    }
}
