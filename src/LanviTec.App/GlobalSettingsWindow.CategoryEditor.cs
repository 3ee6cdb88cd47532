/*
 * Builds the global settings window's backup status line, its logo pickers and previews, category
 * editing, and the main Save handler with its rollback. Category edits go through one form that is
 * either in add mode or in edit mode. Adding a category writes it to the database at once. Editing
 * a category changes only the in-memory object, and the database is updated later by Save. Save
 * first copies the form values into the shared `_settings` object and then validates them. Only if
 * validation passes does it write categories and persist the settings. Any failure, or a
 * validation stop, restores `_settings` from a JSON snapshot taken before the form was read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using LanviTec.App.Controls;
using LanviTec.App.Models;
using LanviTec.App.Helpers;
using LanviTec.App.Core.Dil;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Playout;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;

namespace LanviTec.App
{
    public partial class GlobalSettingsWindow
    {
        /// <summary>
        /// Builds the status text from the backup folder and, if present, the JSON status file.
        /// BackupStatusText is assigned only at the very end, so any exception leaves the previous
        /// text in place.
        /// </summary>
        private void ShowBackupStatus()
        {
            try
            {
                // The status file lives under AppPaths.DataRoot in a "web" subfolder.
                var statusFile = Path.Combine(AppPaths.DataRoot, "web", "yedek-ayarlari.json");
                var folder = BackupFolder();
                var text = $"Yedek klasörü: {folder}";

                if (File.Exists(statusFile))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(statusFile));
                    var root = doc.RootElement;
                    // A missing or null "Periyot" property becomes an empty string, and the switch
                    // below maps that to the daily wording.
                    var periyot = root.TryGetProperty("Periyot", out var p) ? p.GetString() ?? "" : "";
                    // Every value not listed, including the empty string, falls back to "günde
                    // bir". A file with an unknown period therefore still shows a daily schedule.
                    var periyotText = periyot switch
                    {
                        "saatlik" => "saatte bir",
                        "gunluk" => "günde bir",
                        "haftalik" => "haftada bir",
                        "aylik" => "ayda bir",
                        "kapali" => "kapalı",
                        _ => "günde bir"
                    };
                    text += $"\nOtomatik yedek: {periyotText}";

                    // The last-backup time is appended only when "SonYedek" is a JSON string that
                    // parses as a DateTime. A number or a malformed string is skipped silently.
                    if (root.TryGetProperty("SonYedek", out var sonYedek) &&
                        sonYedek.ValueKind == JsonValueKind.String &&
                        sonYedek.TryGetDateTime(out var sonZaman))
                    {
                        text += $" • son yedek {sonZaman:dd.MM.yyyy HH:mm}";
                    }

                    // "SonDurum" is shown verbatim on its own line, but only when it is a JSON
                    // string.
                    if (root.TryGetProperty("SonDurum", out var sonDurum) &&
                        sonDurum.ValueKind == JsonValueKind.String)
                    {
                        text += $"\n{sonDurum.GetString()}";
                    }
                }
                else
                {
                    // With no status file, the text shows the fixed daily 03:00 wording and says
                    // no backup has been taken yet.
                    text += "\nOtomatik yedek: günde bir (03:00) — henüz yedek alınmadı.";
                }

                BackupStatusText.Text = text;
            }
            catch
            {
                // Durum bilgisi olmadan da pencere çalışmalı.
            }
        }
        private void SelectLiveLogoButton_Click(object sender, RoutedEventArgs e)
        {
            // The filter text is passed through Ceviri.T, so the pattern part must survive
            // translation unchanged.
            var dialog = new OpenFileDialog
            {
                Filter = Ceviri.T("Resim Dosyaları|*.png;*.jpg;*.jpeg;*.webp;*.bmp|Tüm Dosyalar|*.*")
            };

            if (dialog.ShowDialog() == true)
            {
                // The chosen path goes into the text box first, because LoadLogoPreview reads the
                // path from there rather than taking it as a parameter.
                LiveLogoPathTextBox.Text = dialog.FileName;
                LoadLogoPreview();
            }
        }

        /// <summary>
        /// Shows the live logo named in LiveLogoPathTextBox. A blank path, a missing file, or any
        /// load error clears the preview instead of throwing.
        /// </summary>
        private void LoadLogoPreview()
        {
            try
            {
                var path = LiveLogoPathTextBox.Text;

                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    LiveLogoPreviewImage.Source = null;
                    return;
                }

                var image = new BitmapImage();
                image.BeginInit();
                // new Uri(path) needs an absolute path; a relative one throws, and the catch below
                // clears the preview.
                image.UriSource = new Uri(path);
                // OnLoad decodes the whole image during EndInit, so the preview no longer reads
                // from the file afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();

                LiveLogoPreviewImage.Source = image;
            }
            catch
            {
                LiveLogoPreviewImage.Source = null;
            }
        }

        private void SelectNormalLogoButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = Ceviri.T("MOV Logo Dosyası|*.mov|Video Dosyaları|*.mov;*.mp4;*.avi|Tüm Dosyalar|*.*")
            };
            // Only the path is stored here. Unlike the live logo, no preview starts until the
            // preview button is pressed.
            if (dialog.ShowDialog() == true)
                NormalLogoPathTextBox.Text = dialog.FileName;
        }

        private void SelectReklamLogoButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = Ceviri.T("MOV Logo Dosyası|*.mov|Video Dosyaları|*.mov;*.mp4;*.avi|Tüm Dosyalar|*.*")
            };
            if (dialog.ShowDialog() == true)
                ReklamLogoPathTextBox.Text = dialog.FileName;
        }

        private void PreviewNormalLogoButton_Click(object sender, RoutedEventArgs e)
        {
            PreviewMov(NormalLogoPreview, NormalLogoPathTextBox.Text);
        }

        private void PreviewReklamLogoButton_Click(object sender, RoutedEventArgs e)
        {
            PreviewMov(ReklamLogoPreview, ReklamLogoPathTextBox.Text);
        }

        /// <summary>
        /// Plays a logo video in the given MediaElement from the start. A missing file or any
        /// playback exception is reported in a message box rather than thrown.
        /// </summary>
        private void PreviewMov(MediaElement element, string? path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    AppMessageBox.Show("Logo dosyası bulunamadı.");
                    return;
                }
                // Stopping before the Source is swapped, and rewinding to zero, make a repeated
                // click restart playback from the first frame.
                element.Stop();
                element.Source = new Uri(path);
                element.Position = TimeSpan.Zero;
                element.Play();
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"Önizleme hatası:\n{ex.Message}");
            }
        }

// --- Kategori yönetimi: tablo üzerinden düzenleme ---

        private void PickCategoryColorButton_Click(object sender, RoutedEventArgs e)
        {
            // The button sits inside a grid row, so its DataContext is that row's category. Any
            // other sender is ignored.
            if ((sender as FrameworkElement)?.DataContext is not MediaCategory category)
            {
                return;
            }

            var color = PickColor(category.Color);
            if (color == null)
            {
                return;
            }

            category.Color = color;
            // Items.Refresh redraws the grid so the row shows the new color.
            CategoryDataGrid.Items.Refresh();

            // If this category is also loaded in the edit form, the form's color text is updated
            // too. Otherwise a later "apply" would write the old color back.
            if (ReferenceEquals(_editingCategory, category))
            {
                CategoryFormColorText.Text = color;
            }
        }

        /// <summary>
        /// Opens the color picker without alpha and returns "#RRGGBB" in upper case, or null on
        /// cancel or bad input. For example, "#ff4dbde8" is trimmed to "ff4dbde8" (8 characters),
        /// cut to "4dbde8", and returned as "#4DBDE8". A 3-character "abc" returns null.
        /// </summary>
        private string? PickColor(string current)
        {
            // A blank current color opens the picker at the default "#4DBDE8".
            var picker = new ColorPickerWindow(string.IsNullOrWhiteSpace(current) ? "#4DBDE8" : current)
            {
                Owner = this,
                AllowAlpha = false
            };

            if (picker.ShowDialog() != true)
            {
                return null;
            }

            var hex = (picker.SelectedHex ?? "").Trim().TrimStart('#');
            if (hex.Length == 8)
            {
                hex = hex[2..]; // alpha'yı at
            }

            if (hex.Length != 6)
            {
                return null;
            }

            return "#" + hex.ToUpperInvariant();
        }

        /// <summary>
        /// Selecting a row switches the form into edit mode for that category. Clearing the
        /// selection switches it back to add mode.
        /// </summary>
        private void CategoryDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CategoryDataGrid.SelectedItem is MediaCategory category)
            {
                // _editingCategory is what the form's save button checks to decide between
                // renaming and adding.
                _editingCategory = category;
                CategoryFormTitleText.Text = "Kategoriyi Düzenle";
                CategoryFormNameTextBox.Text = category.Name;
                // A category with no color is shown with the default color. Applying the form then
                // stores that default.
                CategoryFormColorText.Text = string.IsNullOrWhiteSpace(category.Color) ? "#4DBDE8" : category.Color;
                CategoryFormSaveButton.Content = "Değişikliği Uygula";
                LanviTec.App.Controls.Icon.SetGlyph(CategoryFormSaveButton, "\uE73E");
                CategoryFormNewButton.Visibility = Visibility.Visible;
            }
            else
            {
                ResetCategoryForm();
            }
        }

        private void ResetCategoryForm()
        {
            // Clearing _editingCategory is what makes the next save add a new category.
            _editingCategory = null;
            CategoryFormTitleText.Text = "Yeni Kategori";
            CategoryFormNameTextBox.Text = "";
            CategoryFormColorText.Text = "#4DBDE8";
            CategoryFormSaveButton.Content = "Kategori Ekle";
            LanviTec.App.Controls.Icon.SetGlyph(CategoryFormSaveButton, "\uE710");
            CategoryFormNewButton.Visibility = Visibility.Collapsed;
        }

        private void CategoryFormNewButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the selection raises SelectionChanged, which already resets the form. The
            // explicit reset below also covers the case where nothing was selected.
            CategoryDataGrid.SelectedItem = null;
            ResetCategoryForm();
            CategoryFormNameTextBox.Focus();
        }

        private void CategoryFormColorButton_Click(object sender, RoutedEventArgs e)
        {
            var color = PickColor(CategoryFormColorText.Text);
            if (color != null)
            {
                CategoryFormColorText.Text = color;
            }
        }

        /// <summary>
        /// In edit mode this changes only in-memory objects, and Save writes them later. In add
        /// mode it writes the new category to the database immediately.
        /// </summary>
        private async void CategoryFormSaveButton_Click(object sender, RoutedEventArgs e)
        {
            var name = CategoryFormNameTextBox.Text.Trim();
            var color = string.IsNullOrWhiteSpace(CategoryFormColorText.Text)
                ? "#4DBDE8"
                : CategoryFormColorText.Text.Trim();

            if (string.IsNullOrWhiteSpace(name))
            {
                AppMessageBox.Show("Kategori adı boş olamaz.", "Kategori");
                return;
            }

            // The edited category itself is excluded by reference, so a case-only rename such as
            // "Spor" to "SPOR" is allowed. Names are trimmed and compared without regard to case.
            var duplicate = _categories.Any(c =>
                !ReferenceEquals(c, _editingCategory) &&
                string.Equals(c.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));

            if (duplicate)
            {
                AppMessageBox.Show($"\"{name}\" adında bir kategori zaten var.", "Kategori");
                return;
            }

            if (_editingCategory != null)
            {
                // The old name is captured before any change, because the three check lists below
                // are matched against it.
                var oldName = _editingCategory.Name ?? "";

                // Onay listelerindeki kategori seçimleri de yeni adı takip etsin.
                foreach (var item in _autoBannerCategoryItems.Where(x =>
                             string.Equals(x.Name, oldName, StringComparison.OrdinalIgnoreCase)))
                {
                    item.Name = name;
                }

                foreach (var item in _promoOnAirCategoryItems.Where(x =>
                             string.Equals(x.Name, oldName, StringComparison.OrdinalIgnoreCase)))
                {
                    item.Name = name;
                }

                foreach (var item in _promoInVideoCategoryItems.Where(x =>
                             string.Equals(x.Name, oldName, StringComparison.OrdinalIgnoreCase)))
                {
                    item.Name = name;
                }

                // Only now does the category take the new name and color, after the check-list
                // entries have been renamed to follow it.
                _editingCategory.Name = name;
                _editingCategory.Color = color;
                CategoryDataGrid.Items.Refresh();

                // Nothing is written to disk in this branch; the hint tells the user that Save is
                // still needed.
                RefreshCategoryCheckLists();
                CategoryFormHintText.Text = "Değişiklik uygulandı. Kalıcı olması için alttaki Kaydet'e basın.";

                return;
            }

            try
            {
                // A new category is stored with normal logo type and the live logo and news ticker
                // turned off.
                await _database.SaveCategoryAsync(new MediaCategory
                {
                    Name = name,
                    Color = color,
                    LogoType = "normal",
                    LiveLogoEnabled = false,
                    NewsTickerEnabled = false
                });
                // WroteToDisk records that the database changed even if the window is later
                // cancelled.
                WroteToDisk = true;

                // The list is reloaded from the database so the new row shows the values stored
                // there.
                await LoadCategoriesAsync();
                RefreshCategoryCheckLists();
                ResetCategoryForm();
                CategoryFormHintText.Text = $"\"{name}\" eklendi.";
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Kategori eklenemedi.");
                AppMessageBox.Show("Kategori eklenemedi:\n\n" + ex.Message, "Kategori",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// The _saving flag blocks re-entry while the awaits run. It is cleared only when the save
        /// does not finish, so after a successful save further clicks return at once.
        /// </summary>
        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (_saving)
            {
                return;
            }

            _saving = true;

            // The snapshot is taken before any Read*FromUi call, so a rollback returns _settings
            // to its state from before this click.
            var snapshot = JsonSerializer.Serialize(_settings);
            var saved = false;

            try
            {
                // DataGrid'de o an düzenlemede olan hücre varsa önce commit edilsin,
                // yoksa küme değişimiyle iptal/bozulma olabiliyordu.
                CategoryDataGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                // The row commit follows the cell commit so that a half-edited row in the category
                // grid is stored before the category list is read.
                CategoryDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
                Keyboard.ClearFocus();
                // The short delay lets the UI thread process pending work after focus is cleared
                // and before the controls are read.
                await Task.Delay(50);

                ReadSettingsFromUi();
                SyncMediaRootFoldersToSettings();
                ReadAutoBannerSettingsFromUi();
                ReadPromoOverlaySettingsFromUi();
                ReadPlayoutSafetySettingsFromUi();

                // The extra stream targets are validated before
                // ReadLoudnessMulticorderAndExtraTargetsFromUi stores them. Returning here still
                // runs the finally block, which restores the snapshot.
                var badTargets = ValidateStreamExtraTargets();
                if (badTargets.Count > 0)
                {
                    AppMessageBox.Show("Ayarlar kaydedilmedi. Ek yayın hedeflerinde sorun var (Stream sekmesi):\n\n• " +
                                       string.Join("\n• ", badTargets) +
                                       "\n\nÖrnek: rtmp://a.rtmp.youtube.com/live2/ANAHTAR ya da " +
                                       "srt://sunucu:9000?streamid=...",
                        "Ek Yayın Hedefleri", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                ReadLoudnessMulticorderAndExtraTargetsFromUi();

                // The three enabled-category lists are passed through ApplyCategoryRenames so they
                // follow categories renamed in this session.
                _autoBannerSettings.EnabledCategories =
                    ApplyCategoryRenames(_autoBannerSettings.EnabledCategories);

                _promoOverlaySettings.EnabledOnAirCategories =
                    ApplyCategoryRenames(_promoOverlaySettings.EnabledOnAirCategories);

                _promoOverlaySettings.InVideoPromoCategories =
                    ApplyCategoryRenames(_promoOverlaySettings.InVideoPromoCategories);

                // A null overlay section falls back to its EngineLayers constant, so a layer is
                // still checked when its section is missing.
                var layerIssues = EngineLayers.ValidateConfigurableLayers(
                    new Dictionary<string, int>
                    {
                        ["Logo katmanı"] = _settings.Logos.Layer,
                        ["Bant reklam katmanı"] = _settings.AutoBannerOverlay?.Layer
                                                    ?? EngineLayers.AutoBanner,
                        ["Promo MOV katmanı"] = _settings.PromoOverlay?.BaseMovLayer
                                                    ?? EngineLayers.PromoMov,
                        ["Promo HTML katmanı"] = _settings.PromoOverlay?.HtmlLayer
                                                    ?? EngineLayers.PromoHtml
                    });

                if (layerIssues.Count > 0)
                {
                    AppMessageBox.Show("Ayarlar kaydedilmedi. Katman numaralarında sorun var:\n\n• " +
                                       string.Join("\n• ", layerIssues) +
                                       "\n\nVarsayılanlar: Logo 580, " +
                                       "Bant reklam 610, " +
                                       "Promo MOV 620, " +
                                       "Promo HTML 621.",
                        "Katman Çakışması", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // ToList iterates over a copy, so the loop does not depend on _categories staying
                // unchanged across the awaits.
                foreach (var category in _categories.ToList())
                {
                    if (string.IsNullOrWhiteSpace(category.Name))
                    {
                        continue;
                    }

                    // Blank colors and logo types are filled with the same defaults the add form
                    // uses before the category is saved.
                    if (string.IsNullOrWhiteSpace(category.Color))
                    {
                        category.Color = "#4DBDE8";
                    }

                    if (string.IsNullOrWhiteSpace(category.LogoType))
                    {
                        category.LogoType = "normal";
                    }

                    var oldName = "";
                    // Only categories that already have an Id above zero can have an original
                    // name; new ones always take the color-only branch.
                    if (category.Id > 0)
                    {
                        if (_originalCategoryNames.TryGetValue(category.Id, out var original))
                        {
                            oldName = original;
                        }
                    }

                    // The category row is saved before the media files are updated to its name or
                    // color.
                    await _database.SaveCategoryAsync(category);

                    // The media files are renamed only when the name really changed. A case-only
                    // change such as "Spor" to "SPOR" compares equal here and takes the color
                    // branch.
                    if (!string.IsNullOrWhiteSpace(oldName) &&
                        !string.Equals(oldName, category.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        await _database.UpdateMediaFilesCategoryNameAsync(
                            oldName,
                            category.Name,
                            category.Color);
                    }
                    else
                    {
                        await _database.UpdateCategoryColorInMediaFilesAsync(
                            category.Name,
                            category.Color);
                    }
                }

                // Settings are persisted only after every category has been written.
                await PersistSettingsAsync();
                saved = true;

                // saved is set before DialogResult, so the finally block does not roll back
                // settings that were already persisted.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Ayarlar kaydedilemedi.");
                AppMessageBox.Show("Ayarlar kaydedilemedi:\n\n" + ex.Message, "Ayarlar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (!saved)
                {
                    // Başarısız kayıt: forma girilenler oturum ayarlarına bulaşmasın.
                    RestoreSettingsSnapshot(snapshot);
                    _saving = false;
                }
            }
        }

        /// <summary>
        /// Oturum ayarlarını kaydetme öncesi alınan anlık görüntüye geri döndürür.
        /// </summary>
        private void RestoreSettingsSnapshot(string snapshot)
        {
            try
            {
                var restored = JsonSerializer.Deserialize<AppSettings>(snapshot);

                // A null result keeps the current _settings as it is.
                if (restored == null)
                {
                    return;
                }

                _settings = restored;
                // The overlay sections are created if the snapshot lacks them. _autoBannerSettings
                // and _promoOverlaySettings are then pointed at the restored object's sections, so
                // later reads and writes reach the same instance.
                _settings.AutoBannerOverlay ??= new AutoBannerOverlaySettings();
                _settings.PromoOverlay ??= new PromoOverlaySettings();
                _autoBannerSettings = _settings.AutoBannerOverlay;
                _promoOverlaySettings = _settings.PromoOverlay;
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Ayar anlık görüntüsü geri yüklenemedi.");
            }
        }
/// <summary>
/// Copies PlayoutSafety into the safety tab's controls, creating the section first if it is
/// missing.
/// </summary>
private void LoadPlayoutSafetySettingsToUi()
        {
            _settings.PlayoutSafety ??= new PlayoutSafetySettings();

            SafetyFillerPathTextBox.Text = _settings.PlayoutSafety.FillerPath ?? "";
            SafetyAutoSkipCheckBox.IsChecked = _settings.PlayoutSafety.AutoSkipFailedItems;
            SafetyWatchdogCheckBox.IsChecked = _settings.PlayoutSafety.EngineWatchdogEnabled;
            // The checkbox shows only whether recovery is on. The stored seconds value is not
            // displayed, and ReadPlayoutSafetySettingsFromUi reuses it.
            SafetyNetworkFillerCheckBox.IsChecked = _settings.PlayoutSafety.NetworkFaultAutoRecoverSeconds > 0;
            SafetyNetworkConfirmChecksTextBox.Text =
                _settings.PlayoutSafety.NetworkFaultConfirmChecks.ToString();
            SafetyResumeFromLastFrameRadio.IsChecked = _settings.PlayoutSafety.RecoveryResumeFromLastFrame;
            // The two radio buttons are always set to opposite states.
            SafetyResumeByScheduleRadio.IsChecked = !_settings.PlayoutSafety.RecoveryResumeFromLastFrame;
            SafetyHealthMonitorCheckBox.IsChecked = _settings.PlayoutSafety.HealthMonitorEnabled;
            SafetyBlackAlarmSecondsTextBox.Text = _settings.PlayoutSafety.BlackAlarmSeconds.ToString();
            SafetyFreezeAlarmSecondsTextBox.Text = _settings.PlayoutSafety.FreezeAlarmSeconds.ToString();
            SafetySilenceAlarmSecondsTextBox.Text = _settings.PlayoutSafety.SilenceAlarmSeconds.ToString();
            SafetyLiveFailoverCheckBox.IsChecked = _settings.PlayoutSafety.LiveFailoverEnabled;
            SafetyLiveAutoReturnCheckBox.IsChecked = _settings.PlayoutSafety.LiveFailoverAutoReturn;
            SafetyLiveFailoverSecondsTextBox.Text = _settings.PlayoutSafety.LiveFailoverSeconds.ToString();
            SafetyLiveReturnSecondsTextBox.Text = _settings.PlayoutSafety.LiveReturnSeconds.ToString();
        }
        /// <summary>
        /// Writes the safety tab back into _settings.PlayoutSafety, clamping each number to its
        /// range.
        /// </summary>
        private void ReadPlayoutSafetySettingsFromUi()
        {
            _settings.PlayoutSafety ??= new PlayoutSafetySettings();

            _settings.PlayoutSafety.FillerPath = (SafetyFillerPathTextBox.Text ?? "").Trim();
            _settings.PlayoutSafety.AutoSkipFailedItems = SafetyAutoSkipCheckBox.IsChecked == true;
            _settings.PlayoutSafety.EngineWatchdogEnabled = SafetyWatchdogCheckBox.IsChecked == true;
            // Onay işaretli → 60 sn dolgu; kaldırılırsa 0 = kapalı.
            _settings.PlayoutSafety.NetworkFaultAutoRecoverSeconds =
                SafetyNetworkFillerCheckBox.IsChecked == true
                    ? Math.Max(1, _settings.PlayoutSafety.NetworkFaultAutoRecoverSeconds == 0
                        ? 60
                        : _settings.PlayoutSafety.NetworkFaultAutoRecoverSeconds)
                    : 0;
            // 3 is passed as ToInt's fallback, and the result is kept between 1 and 60. For
            // example, "100" becomes 60 and "0" becomes 1.
            _settings.PlayoutSafety.NetworkFaultConfirmChecks =
                Math.Max(1, Math.Min(60, ToInt(SafetyNetworkConfirmChecksTextBox.Text, 3)));
            // Resuming from the last frame is the case whenever the schedule radio is not checked,
            // including when neither radio is set.
            _settings.PlayoutSafety.RecoveryResumeFromLastFrame = SafetyResumeByScheduleRadio.IsChecked != true;
            _settings.PlayoutSafety.HealthMonitorEnabled = SafetyHealthMonitorCheckBox.IsChecked == true;
            // The alarm thresholds are kept between 0 and 3600 seconds, with fallbacks of 5, 15
            // and 10 passed to ToInt.
            _settings.PlayoutSafety.BlackAlarmSeconds = Math.Clamp(ToInt(SafetyBlackAlarmSecondsTextBox.Text, 5), 0, 3600);
            _settings.PlayoutSafety.FreezeAlarmSeconds = Math.Clamp(ToInt(SafetyFreezeAlarmSecondsTextBox.Text, 15), 0, 3600);
            _settings.PlayoutSafety.SilenceAlarmSeconds = Math.Clamp(ToInt(SafetySilenceAlarmSecondsTextBox.Text, 10), 0, 3600);
            _settings.PlayoutSafety.LiveFailoverEnabled = SafetyLiveFailoverCheckBox.IsChecked == true;
            _settings.PlayoutSafety.LiveFailoverAutoReturn = SafetyLiveAutoReturnCheckBox.IsChecked == true;
            // Failover is kept between 2 and 120 seconds and return between 1 and 120. For
            // example, an entry of "1" for failover is stored as 2.
            _settings.PlayoutSafety.LiveFailoverSeconds = Math.Clamp(ToInt(SafetyLiveFailoverSecondsTextBox.Text, 5), 2, 120);
            _settings.PlayoutSafety.LiveReturnSeconds = Math.Clamp(ToInt(SafetyLiveReturnSecondsTextBox.Text, 3), 1, 120);
        }
    }
}
