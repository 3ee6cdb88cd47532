/*
 * Holds the settings window's handlers for file and folder pickers, template drop-downs, media
 * scanning, category editing and the external editor and web pages. The promo and news-ticker
 * lists are built from JSON files in a template folder under AppPaths.DataRoot, merged with fixed
 * entries, and given a placeholder when the saved id is not among them. LoadCategoriesAsync fills
 * _categories and keeps a snapshot of the loaded names in _originalCategoryNames.
 * ApplyCategoryRenames later uses that snapshot to carry stored names over to names edited in the
 * grid. RefreshCategoryCheckLists rebuilds three checklists from _categories, so it must run after
 * categories are reloaded, as the scan handler does.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using LanviTec.App.Core;
using LanviTec.App.Core.Dil;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Runtime;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;
using Forms = System.Windows.Forms;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCell = System.Windows.Controls.DataGridCell;
using DataGridCellEditEndingEventArgs = System.Windows.Controls.DataGridCellEditEndingEventArgs;
using DataGridColumn = System.Windows.Controls.DataGridColumn;
using DataGridEditingUnit = System.Windows.Controls.DataGridEditingUnit;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using DataGridCheckBoxColumn = System.Windows.Controls.DataGridCheckBoxColumn;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using RadioButton = System.Windows.Controls.RadioButton;
using Selector = System.Windows.Controls.Primitives.Selector;
using RangeBase = System.Windows.Controls.Primitives.RangeBase;

namespace LanviTec.App;

public partial class GlobalSettingsWindow
{
    /// <summary>
    /// Only the text box is filled here; unlike SelectFolderButton_Click, no settings object is
    /// changed.
    /// </summary>
    private void SelectPromoBaseMovButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Ceviri.T("Sabit Promo MOV Dosyası Seç"),
            Filter = Ceviri.T("MOV Dosyaları|*.mov|Video Dosyaları|*.mov;*.mp4;*.webm|Tüm Dosyalar|*.*")
        };

        if (dialog.ShowDialog(this) == true)
        {
            PromoBaseMovPathTextBox.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// Walks every property instead of using TryGetProperty so the name match ignores case. A
    /// matching property whose value is not a string is skipped and the search goes on. Returns
    /// null when nothing matches. EnumerateObject throws if the element is not an object, and both
    /// callers catch that per file.
    /// </summary>
    private static string? ReadJsonString(JsonElement e, string name)
    {
        foreach (var p in e.EnumerateObject())
        {
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) &&
                p.Value.ValueKind == JsonValueKind.String)
            {
                return p.Value.GetString();
            }
        }
        return null;
    }

    /// <summary>
    /// Builds the promo list in this order: the built-in templates in BuiltInPromoTemplates order,
    /// then disk-only promo templates sorted by name, then the "html" entry, which is always last.
    /// </summary>
    private void LoadPromoTemplates(string? selectedId)
    {
        var list = new List<PromoTemplateOption>();

        // Keys compare ordinally, so file names that differ only in case count as separate
        // templates.
        var diskNames = new Dictionary<string, string>(StringComparer.Ordinal);
        var dir = Path.Combine(AppPaths.DataRoot, "kj-studio", "sablonlar");
        try
        {
            if (Directory.Exists(dir))
            {
                foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
                {
                    try
                    {
                        // A file that cannot be read or parsed is skipped by the empty catch
                        // below, and the rest of the folder is still listed.
                        using var doc = JsonDocument.Parse(File.ReadAllText(file));
                        var id = Path.GetFileNameWithoutExtension(file);
                        // The "kategori" value must equal "Promo" exactly, with case, and the
                        // display name falls back to the file name when "ad" is missing.
                        if (string.Equals(ReadJsonString(doc.RootElement, "kategori"), "Promo", StringComparison.Ordinal))
                        {
                            diskNames[id] = ReadJsonString(doc.RootElement, "ad") ?? id;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }

        foreach (var (id, fallbackName) in BuiltInPromoTemplates)
        {
            // A non-blank name from disk replaces the built-in fallback name for the same id.
            var name = diskNames.TryGetValue(id, out var diskName) && !string.IsNullOrWhiteSpace(diskName)
                ? diskName
                : fallbackName;
            // The default template is always marked. For example, "Promo A" becomes "Promo A
            // (varsayılan)", while a name that already contains the word in any case is left
            // alone.
            if (id == "ikrapromo" && !name.Contains("varsayılan", StringComparison.OrdinalIgnoreCase))
            {
                name += " (varsayılan)";
            }
            list.Add(new PromoTemplateOption { Id = id, Name = name });
            // Removing the id stops the disk-only pass below from listing a built-in template a
            // second time.
            diskNames.Remove(id);
        }

        // Disk-only templates are sorted by display name with Turkish culture rules, ignoring
        // case.
        foreach (var kv in diskNames.OrderBy(x => x.Value, StringComparer.Create(new CultureInfo("tr-TR"), true)))
        {
            list.Add(new PromoTemplateOption { Id = kv.Key, Name = kv.Value });
        }
        list.Add(new PromoTemplateOption { Id = "html", Name = "Eski HTML tasarımı (programın içindeki, yedek)" });

        // A blank saved id falls back to "ikrapromo"; anything else is trimmed before matching.
        var want = string.IsNullOrWhiteSpace(selectedId) ? "ikrapromo" : selectedId.Trim();
        // If the saved id has no matching item, a placeholder is put at the top. The combo box can
        // then still show the saved value instead of showing nothing.
        if (!list.Any(x => x.Id == want))
        {
            list.Insert(0, new PromoTemplateOption { Id = want, Name = want + " (bulunamadı — varsayılan kullanılır)" });
        }

        // ItemsSource is set before SelectedValue so the items exist when the value is matched.
        PromoTemplateComboBox.ItemsSource = list;
        PromoTemplateComboBox.SelectedValue = want;
    }

    private void RefreshPromoTemplatesButton_Click(object sender, RoutedEventArgs e)
    {
        // Keeps the current selection across the reload. If nothing is selected, the saved promo
        // overlay template id is used.
        LoadPromoTemplates(PromoTemplateComboBox.SelectedValue as string ?? _promoOverlaySettings.KjTemplateId);
    }

    /// <summary>
    /// Returns the nearest bound when the value is outside the range. For example, 1.7 with min 0.5
    /// and max 1.5 gives 1.5. NaN fails both comparisons and is returned unchanged.
    /// </summary>
    private double ClampDouble(double value, double min, double max)
    {
        if (value < min)
        {
            return min;
        }

        if (value > max)
        {
            return max;
        }

        return value;
    }

    /// <summary>
    /// The null check covers events that arrive before the text element field is assigned, which
    /// can happen while the window's XAML is still loading.
    /// </summary>
    private void UiMainFontScaleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (UiMainFontScaleText != null)
        {
            // The scale is shown as a truncated percentage: 1.25 gives "125%", and 1.259 gives
            // "125%" as well.
            UiMainFontScaleText.Text = $"{(int)(UiMainFontScaleSlider.Value * 100)}%";
        }
    }

    private void UiMediaCardScaleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (UiMediaCardScaleText != null)
        {
            UiMediaCardScaleText.Text = $"{(int)(UiMediaCardScaleSlider.Value * 100)}%";
        }
    }

    private void UiPlaylistRowHeightSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (UiPlaylistRowHeightText != null)
        {
            // The cast truncates, so a height of 32.9 is shown as "32".
            UiPlaylistRowHeightText.Text = ((int)UiPlaylistRowHeightSlider.Value).ToString();
        }
    }

    /// <summary>
    /// Both collections are cleared before the await, so the grid briefly sees an empty list while
    /// the database call runs.
    /// </summary>
    private async System.Threading.Tasks.Task LoadCategoriesAsync()
    {
        _categories.Clear();
        _originalCategoryNames.Clear();
        var categories = await _database.GetCategoriesAsync();
        foreach (var item in categories)
        {
            _categories.Add(item);
            // Only saved categories (Id above zero) with a non-blank name enter the snapshot.
            // Unsaved rows therefore never take part in rename mapping.
            if (item.Id > 0 && !string.IsNullOrWhiteSpace(item.Name))
            {
                _originalCategoryNames[item.Id] = item.Name;
            }
        }
        // ItemsSource is assigned again after refilling the same collection instance.
        CategoryDataGrid.ItemsSource = _categories;
    }

    private void SelectFolderButton_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = Ceviri.T("Medya ana klasörünü seçin"),
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };

        if (dialog.ShowDialog() == Forms.DialogResult.OK)
        {
            // Fills both the settings value and the text box. The list of root folders is a
            // separate collection and is not changed here.
            _settings.MediaRootFolder = dialog.SelectedPath;
            MediaFolderTextBox.Text = dialog.SelectedPath;
        }
    }

    private async void StartScanButton_Click(object sender, RoutedEventArgs e)
    {
        // A folder typed by hand is added to the root list if it exists and is not already there,
        // compared without case. It is then scanned without a separate add step.
        var typedFolder = MediaFolderTextBox.Text.Trim();

        if (!string.IsNullOrWhiteSpace(typedFolder) &&
            Directory.Exists(typedFolder) &&
            !_mediaRootFolders.Any(x => string.Equals(x, typedFolder, StringComparison.OrdinalIgnoreCase)))
        {
            _mediaRootFolders.Add(typedFolder);
        }

        // Settings are synced before the empty check, so the typed folder above counts toward the
        // minimum of one root.
        SyncMediaRootFoldersToSettings();

        if (_settings.MediaRootFolders == null || _settings.MediaRootFolders.Count == 0)
        {
            AppMessageBox.Show("En az bir medya ana klasörü eklemelisiniz.");
            return;
        }

        ScanProgressBar.Value = 0;
        StatusTextBlock.Text = "Tarama başlatılıyor...";

        var scanner = new MediaScannerService(_database);

        // Progress<T> is created on the UI thread and posts its callback back there. The bar and
        // text can then be set from the background scan.
        var progress = new Progress<(int Done, int Total, string FileName)>(p =>
        {
            // A zero total is skipped to avoid dividing by zero. For example, Done 30 of Total 120
            // sets the bar to 25.
            if (p.Total > 0)
            {
                ScanProgressBar.Value = (double)p.Done / p.Total * 100;
            }

            StatusTextBlock.Text = $"{p.Done}/{p.Total}\n{p.FileName}";
        });

        try
        {
            var totalSuccess = 0;
            var totalFailed = 0;

            for (var rootIndex = 0; rootIndex < _settings.MediaRootFolders.Count; rootIndex++)
            {
                var rootFolder = _settings.MediaRootFolders[rootIndex];

                // A root that no longer exists adds one to the failure count, and the loop goes on
                // to the next root.
                if (!Directory.Exists(rootFolder))
                {
                    totalFailed++;
                    continue;
                }

                ScanProgressBar.Value = 0;
                StatusTextBlock.Text = $"Ana klasör taranıyor: {rootIndex + 1}/{_settings.MediaRootFolders.Count}\n{rootFolder}";

                // The scan runs on a pool thread so the window stays responsive. Item1 is added to
                // successes and Item2 to failures.
                var result = await System.Threading.Tasks.Task.Run(async () => await scanner.ScanAsync(rootFolder, progress));

                totalSuccess += result.Item1;
                totalFailed += result.Item2;
            }

            ScanProgressBar.Value = 100;
            // Settings are saved first, then categories are reloaded so entries written by the
            // scan appear. The checklists are rebuilt last because they are built from
            // _categories.
            await PersistSettingsAsync();
            await LoadCategoriesAsync();
            RefreshCategoryCheckLists();
            WroteToDisk = true;

            StatusTextBlock.Text =
                $"Tarama tamamlandı.\n\n" +
                $"Başarılı kayıt: {totalSuccess}\n" +
                $"Hatalı / atlanan: {totalFailed}";

            AppMessageBox.Show(
                $"Tarama tamamlandı.\n\nBaşarılı kayıt: {totalSuccess}\nHatalı / atlanan: {totalFailed}",
                "Medya Tarama");
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("Tarama sırasında hata oluştu:\n" + ex.Message, "Hata");
        }
    }

    /// <summary>
    /// Enabled names are copied into sets before the lists are cleared, because clearing would lose
    /// which items were checked. Matching is by name without case. A category renamed in the grid
    /// therefore comes back unchecked, because its new name is not in the saved set.
    /// </summary>
    private void RefreshCategoryCheckLists()
    {
        var autoBannerActive = new HashSet<string>(
            _autoBannerCategoryItems.Where(x => x.IsEnabled).Select(x => x.Name),
            StringComparer.OrdinalIgnoreCase);

        var promoOnAirActive = new HashSet<string>(
            _promoOnAirCategoryItems.Where(x => x.IsEnabled).Select(x => x.Name),
            StringComparer.OrdinalIgnoreCase);

        var promoInVideoActive = new HashSet<string>(
            _promoInVideoCategoryItems.Where(x => x.IsEnabled).Select(x => x.Name),
            StringComparer.OrdinalIgnoreCase);

        _autoBannerCategoryItems.Clear();
        _promoOnAirCategoryItems.Clear();
        _promoInVideoCategoryItems.Clear();

        foreach (var item in _categories)
        {
            // Categories with a blank name get no checklist entry in any of the three lists.
            if (string.IsNullOrWhiteSpace(item.Name))
            {
                continue;
            }

            _autoBannerCategoryItems.Add(new AutoBannerCategoryCheckItem
            {
                Name = item.Name,
                IsEnabled = autoBannerActive.Contains(item.Name)
            });

            _promoOnAirCategoryItems.Add(new PromoCategoryCheckItem
            {
                Name = item.Name,
                IsEnabled = promoOnAirActive.Contains(item.Name)
            });

            _promoInVideoCategoryItems.Add(new PromoCategoryCheckItem
            {
                Name = item.Name,
                IsEnabled = promoInVideoActive.Contains(item.Name)
            });
        }
    }

    /// <summary>
    /// Maps stored category names to their current grid names using the load-time snapshot, and
    /// removes duplicates without case. Example: ["Haber", "haber", "Spor"], with the category
    /// first loaded as "Haber" now named "Gündem", gives ["Gündem", "Spor"]. A null list gives an
    /// empty result. Names with no snapshot match are kept as they are.
    /// </summary>
    private List<string> ApplyCategoryRenames(List<string>? names)
    {
        var result = new List<string>();

        foreach (var raw in names ?? new List<string>())
        {
            var current = raw;

            foreach (var item in _categories)
            {
                if (item.Id > 0 &&
                    _originalCategoryNames.TryGetValue(item.Id, out var oldName) &&
                    string.Equals(oldName, raw, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(item.Name))
                {
                    current = item.Name;
                    break;
                }
            }

            if (!result.Contains(current, StringComparer.OrdinalIgnoreCase))
            {
                result.Add(current);
            }
        }

        return result;
    }

    private void SelectCategoryFolderButton_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = Ceviri.T("Kategoriye atanacak klasörü seçin"),
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };

        if (dialog.ShowDialog() == Forms.DialogResult.OK)
        {
            CategoryFolderTextBox.Text = dialog.SelectedPath;
        }
    }

    private async void AssignFolderToCategoryButton_Click(object sender, RoutedEventArgs e)
    {
        // Pending cell and row edits are committed and focus is cleared, followed by a short wait.
        // A name or color still being typed in the grid then reaches the MediaCategory before it
        // is read.
        CategoryDataGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        CategoryDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
        Keyboard.ClearFocus();
        await System.Threading.Tasks.Task.Delay(50);

        // The type check also rejects a selection that is not a MediaCategory, such as the grid's
        // new-row placeholder.
        if (CategoryDataGrid.SelectedItem is not MediaCategory category)
        {
            AppMessageBox.Show("Önce bir kategori seçmelisiniz.");
            return;
        }

        var folderPath = CategoryFolderTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(folderPath))
        {
            AppMessageBox.Show("Önce klasör seçmelisiniz.");
            return;
        }

        if (string.IsNullOrWhiteSpace(category.Name))
        {
            AppMessageBox.Show("Seçili kategorinin adı boş olamaz.");
            return;
        }

        // Blank color and logo type get default values before saving, so the videos below are
        // assigned a non-empty color.
        if (string.IsNullOrWhiteSpace(category.Color))
        {
            category.Color = "#4DBDE8";
        }

        if (string.IsNullOrWhiteSpace(category.LogoType))
        {
            category.LogoType = "normal";
        }

        int updated;

        try
        {
            // Önce kategoriyi kaydet; videolar kaydedilmemiş bir kategori adıyla atanmasın.
            await _database.SaveCategoryAsync(category);

            // Returns the number of video records changed, which is shown in the message below.
            updated = await _database.AssignFolderVideosToCategoryAsync(
                folderPath,
                category.Name,
                category.Color);

            WroteToDisk = true;
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Klasör kategoriye atanamadı.");
            AppMessageBox.Show(
                "Klasör kategoriye atanamadı:\n\n" + ex.Message,
                "Kategori",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Returning here means the success message is shown only when both database calls
            // complete.
            return;
        }

        AppMessageBox.Show(
            $"Klasördeki videolar '{category.Name}' kategorisine atandı.\n\n" +
            $"Güncellenen video sayısı: {updated}\n\n" +
            $"Logo: {category.LogoType}\n" +
            $"Canlı Logo: {(category.LiveLogoEnabled ? "Açık" : "Kapalı")}\n" +
            $"Haber Bandı: {(category.NewsTickerEnabled ? "Açık" : "Kapalı")}");
    }

    private void SelectRtukFolderButton_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = Ceviri.T("RTÜK kayıt klasörünü seçin"),
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };

        if (dialog.ShowDialog() == Forms.DialogResult.OK)
        {
            RtukFolderTextBox.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Builds the news-ticker list: the default entry first, then templates whose category is
    /// "Bant" (any case), then every other template. Each group is sorted with Turkish culture
    /// rules, ignoring case. Unlike the promo list, templates of every category are included here.
    /// </summary>
    private void LoadNewsTickerTemplates(string? selectedId)
    {
        var bandTemplates = new List<(string Id, string Name)>();
        var otherTemplates = new List<(string Id, string Name)>();
        var defaultName = "selvabex Haber Bandı";
        var dir = Path.Combine(AppPaths.DataRoot, "kj-studio", "sablonlar");

        try
        {
            if (Directory.Exists(dir))
            {
                foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(file));
                        var id = Path.GetFileNameWithoutExtension(file);
                        var name = ReadJsonString(doc.RootElement, "ad") ?? id;
                        var templateCategory = ReadJsonString(doc.RootElement, "kategori") ?? "";

                        // Sistem yerleşiği listede yinelenmez; yalnızca adı varsayılan satırda kullanılır.
                        if (id == "ikrahaberbandi")
                        {
                            defaultName = name;
                            continue;
                        }

                        // For example, a file with "ad" "Akşam" and "kategori" "bant" goes into
                        // the band group labelled "Akşam — bant". A file with no category keeps
                        // just its name.
                        var target = templateCategory.Equals("Bant", StringComparison.OrdinalIgnoreCase)
                            ? bandTemplates
                            : otherTemplates;
                        target.Add((id, string.IsNullOrWhiteSpace(templateCategory)
                            ? name
                            : name + " — " + templateCategory));
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }

        var cmp = StringComparer.Create(new CultureInfo("tr-TR"), true);

        var sorted = new List<PromoTemplateOption>
        {
            new PromoTemplateOption { Id = "ikrahaberbandi", Name = defaultName + " (varsayılan)" }
        };
        sorted.AddRange(bandTemplates.OrderBy(x => x.Name, cmp).Select(x => new PromoTemplateOption { Id = x.Id, Name = x.Name }));
        sorted.AddRange(otherTemplates.OrderBy(x => x.Name, cmp).Select(x => new PromoTemplateOption { Id = x.Id, Name = x.Name }));

        // A blank saved id means the default. A saved id that is not found gets a placeholder at
        // index 1, just below the default entry.
        var want = string.IsNullOrWhiteSpace(selectedId) ? "ikrahaberbandi" : selectedId.Trim();
        if (!sorted.Any(x => x.Id == want))
        {
            sorted.Insert(1, new PromoTemplateOption { Id = want, Name = want + " (bulunamadı — selvabex Haber Bandı kullanılır)" });
        }

        NewsTickerTemplateComboBox.ItemsSource = sorted;
        NewsTickerTemplateComboBox.SelectedValue = want;
    }

    private void RefreshNewsTickerTemplatesButton_Click(object sender, RoutedEventArgs e)
    {
        // Keeps the current selection across the reload, falling back to the saved news ticker
        // template id.
        LoadNewsTickerTemplates(NewsTickerTemplateComboBox.SelectedValue as string ?? _settings.NewsTicker.KjTemplateId);
    }

    private void OpenNewsTickerEditorButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The override port wins. Otherwise the configured port is used if it is from 2 to
            // 65535, else 8750. For example, a configured port of 1 or 0 gives 8750.
            var port = RuntimeEnvironment.WebPortOverride
                       ?? (_settings.WebServer?.Port is { } p && p > 1 && p < 65536 ? p : 8750);
            var exePath = Path.Combine(AppContext.BaseDirectory, "SelvabexStudio.exe");
            if (File.Exists(exePath))
            {
                // UseShellExecute is false, so the program is started directly with the page and
                // port passed as arguments.
                Process.Start(new ProcessStartInfo(exePath, $"--uygulama kj --sayfa haber-bandi --port {port}")
                {
                    UseShellExecute = false
                });
            }
            else
            {
                // EXE yoksa (geliştirici ortamı) doğrudan URL ile açmayı dener.
                Process.Start(new ProcessStartInfo($"http://127.0.0.1:{port - 1}/?uygulama=kj#/haber-bandi")
                {
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("Haber Bandı sayfası açılamadı:\n\n" + ex.Message,
                "Haber Bandı", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenBackupPageButton_Click(object sender, RoutedEventArgs e)
    {
        // Tag hangi sekmenin açılacağını söyler ("bildirim"; gerisi yedekleme).
        var tag = (sender as FrameworkElement)?.Tag as string;
        // Any tag other than "bildirim", including a missing tag, opens the backup tab.
        var tab = tag == "bildirim" ? "bildirim" : "yedek";

        try
        {
            var port = RuntimeEnvironment.WebPortOverride
                       ?? (_settings.WebServer?.Port is { } p && p > 1 && p < 65536 ? p : 8750);
            // This uses the same port rule as the news-ticker editor, including the port minus one
            // in the URL.
            Process.Start(new ProcessStartInfo($"http://127.0.0.1:{port - 1}/#/yonetim?sekme={tab}")
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("Sayfa açılamadı:\n\n" + ex.Message,
                "Yedekleme",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void OpenBackupFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = BackupFolder();
            // The folder is created first so Explorer always opens an existing path. The quotes
            // keep paths with spaces as one argument.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("Klasör açılamadı:\n\n" + ex.Message,
                "Yedekleme",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Reads the backup folder from a JSON file. Unlike ReadJsonString, TryGetProperty matches
    /// "Klasor" with case. A missing file, a parse error, or a blank or non-string value all fall
    /// back to a "yedekler" folder under AppPaths.ProgramDataRoot.
    /// </summary>
    private static string BackupFolder()
    {
        try
        {
            var settingsPath = Path.Combine(AppPaths.DataRoot, "web", "yedek-ayarlari.json");
            if (File.Exists(settingsPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
                if (doc.RootElement.TryGetProperty("Klasor", out var folder) &&
                    folder.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(folder.GetString()))
                {
                    return folder.GetString()!;
                }
            }
        }
        catch
        {
        }

        return Path.Combine(AppPaths.ProgramDataRoot, "yedekler");
    }
}
