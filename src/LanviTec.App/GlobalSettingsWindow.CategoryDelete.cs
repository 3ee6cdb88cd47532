/*
 * Deletes a category row from the settings window's category grid, and declares the fixed promo
 * template list and small item types used by the window's lists. The delete handler first pushes
 * any pending grid edit into the bound MediaCategory. It then settles which name to act on,
 * preferring the name recorded at load in _originalCategoryNames over edited text. After counting
 * media under that name and asking the user to confirm, it calls the database delete. Only a
 * positive result removes the row from _categories and the name map.
 */
using LanviTec.App.Core.Dil;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LanviTec.App;

public partial class GlobalSettingsWindow : Window
{
    /// <summary>
    /// Pairs of template id and display name.
    /// </summary>
    private static readonly (string Id, string Name)[] BuiltInPromoTemplates =
    {
        ("ikrapromo", "selvabex Promo (varsayılan)"),
        ("ikrapromocam", "selvabex Promo — Buzlu Cam"),
        ("ikrapromoaltbant", "Promo — Alt Bant"),
        ("ikrapromokose", "Promo — Köşe Kart"),
        ("ikrapromosinema", "Promo — Sinema")
    };

    /// <summary>
    /// ToString supplies the list text for a port chosen by number when no card was found.
    /// </summary>
    private sealed class ManualPort
    {
        public int Number { get; init; }
        public override string ToString() => $"{Number}. port (kart bulunamadı, elle)";
    }

    private class AutoBannerCategoryCheckItem
    {
        public bool IsEnabled { get; set; }
        public string Name { get; set; } = "";
    }

    private class PromoCategoryCheckItem
    {
        public bool IsEnabled { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// ToString returns Name, so a list bound to these options shows the name while Id stays
    /// available.
    /// </summary>
    private sealed class PromoTemplateOption
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public override string ToString() => Name;
    }

    /// <summary>
    /// Being async void, any exception raised here would escape to the dispatcher; the outer try
    /// turns every failure, database errors included, into an error dialog.
    /// </summary>
    private async void DeleteCategoryButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Commits the cell and then the row, so text still being typed reaches the bound
            // MediaCategory before its Name is read.
            CategoryDataGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            CategoryDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
            System.Windows.Input.Keyboard.ClearFocus();

            // Lets the commit and focus change settle before the row's data is read.
            await Task.Delay(50);

            // The button's DataContext is the row item; anything other than a MediaCategory ends
            // the handler silently.
            var clickedCategory =
                (sender as FrameworkElement)?.DataContext
                as MediaCategory;

            if (clickedCategory == null)
            {
                return;
            }

            var realCategoryName =
                clickedCategory.Name?.Trim() ?? "";

            // For a saved row the name recorded at load wins. If the grid shows an unsaved rename
            // from "Haber" to "Spor", the count and the delete still use "Haber".
            if (clickedCategory.Id > 0 &&
                _originalCategoryNames.TryGetValue(
                    clickedCategory.Id,
                    out var originalName) &&
                !string.IsNullOrWhiteSpace(originalName))
            {
                realCategoryName = originalName;
            }

            // A new row (Id zero or less) with a blank name is only removed from the grid, with no
            // database call and no confirmation.
            if (clickedCategory.Id <= 0 &&
                string.IsNullOrWhiteSpace(realCategoryName))
            {
                _categories.Remove(clickedCategory);
                CategoryDataGrid.Items.Refresh();
                return;
            }

            // Stays 0 when the name is blank, so the dialog then reports zero linked videos.
            var usedCount = 0;

            if (!string.IsNullOrWhiteSpace(realCategoryName))
            {
                usedCount =
                    await _database.CountMediaFilesByCategoryNameAsync(
                        realCategoryName);
            }

            var confirm =
                AppMessageBox.Show(
                    $"'{realCategoryName}' kategorisini silmek istiyor musunuz?\n\n" +
                    $"Bu kategoriye bağlı video sayısı: {usedCount}\n\n" +

                    "Videolar silinmeyecek.\n" +
                    "Sadece bu videoların kategori bilgisi temizlenecek.\n\n" +

                    "Bu işlem geri alınamaz.",

                    "Kategori Sil",

                    MessageBoxButton.YesNo,

                    MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            var result =
                await _database.DeleteCategoryAsync(
                    clickedCategory.Id,
                    realCategoryName,
                    true);

            // Zero or a negative result means nothing was deleted; the grid and name map are left
            // as they were.
            if (result <= 0)
            {
                AppMessageBox.Show(
                    "Kategori veritabanında bulunamadı veya silinemedi.",

                    "Kategori Sil",

                    MessageBoxButton.OK,

                    MessageBoxImage.Warning);

                return;
            }

            // Local state changes only after the database delete succeeded, so a failure never
            // hides a row that still exists.
            _categories.Remove(clickedCategory);

            if (clickedCategory.Id > 0 &&
                _originalCategoryNames.ContainsKey(clickedCategory.Id))
            {
                _originalCategoryNames.Remove(clickedCategory.Id);
            }

            // Redraws the grid so the removed row disappears.
            CategoryDataGrid.Items.Refresh();

            AppMessageBox.Show(
                $"Kategori silindi.\n\n" +
                $"Silinen kategori: {realCategoryName}\n" +
                $"Kategori bilgisi temizlenen video sayısı: {usedCount}",

                "Kategori Silindi",

                MessageBoxButton.OK,

                MessageBoxImage.Information);
        }

        catch (Exception ex)
        {
            AppMessageBox.Show(

                "Kategori silinirken hata oluştu:\n\n" +
                ex.Message,

                "Kategori Silme Hatası",

                MessageBoxButton.OK,

                MessageBoxImage.Error);
        }
    }
}
