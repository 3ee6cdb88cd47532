/*
 * Sets up the settings window's language choice, license summary card and external output card
 * controls. Picking a language stores its code at once, shows a note in that language and applies
 * it only on the next start. Output cards are scanned on a background thread. That one scan result
 * feeds both the main device combo box and the extra ports panel. Saved values come from the
 * window's `_settings.External` object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Threading.Tasks;
using Selvabex.Arayuz;
using LanviTec.App.Core.Devices;
using LanviTec.App.Core.Dil;
using LanviTec.App.Core.Logging;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;
using System.Windows.Threading;
using System.Windows.Documents;
using LanviTec.App.Helpers;

namespace LanviTec.App;

public partial class GlobalSettingsWindow : Window
{
    private UpdateService _updateService;
    private readonly DatabaseService _database;
    private UpdateCheckResult? _lastUpdateCheckResult;
    private MediaCategory? _editingCategory;
    private bool _saving;

    /// <summary>
    /// Each language gets one item, and the stored code is preselected, or "tr" when nothing is
    /// stored. The handler is attached after the items are added, so the initial selection raises
    /// no save.
    /// </summary>
    private void DilVeLisansiHazirla()
    {
        var aktif = Ceviri.Oku(AppPaths.ProgramDataRoot) ?? "tr";
        for (int i = 0; i < Ceviri.Diller.Length; i++)
        {
            DilComboBox.Items.Add(new ComboBoxItem
            {
                Content = Ceviri.Adlar[i],
                Tag = Ceviri.Diller[i],
                IsSelected = Ceviri.Diller[i] == aktif
            });
        }
        DilComboBox.SelectionChanged += (_, _) =>
        {
            if (DilComboBox.SelectedItem is not ComboBoxItem item || item.Tag is not string kod) return;
            // Picking the language already stored, or "tr" when none is stored, returns before
            // anything is saved or shown.
            if (kod == (Ceviri.Oku(AppPaths.ProgramDataRoot) ?? "tr")) return;
            try
            {
                Ceviri.Kaydet(AppPaths.ProgramDataRoot, kod);
                AppLog.Info("Arayüz dili seçildi (yeniden açılışta): " + kod);
                // `Diller` and `Adlar` are used as parallel arrays, so the code's index gives its
                // display name for the message title.
                var ad = Ceviri.Adlar[Array.IndexOf(Ceviri.Diller, kod)];
                // Any code other than "en" or "de" gets the Turkish note.
                var not = kod switch
                {
                    "en" => "The program will open in English the next time it is started.",
                    "de" => "Das Programm wird beim nächsten Start auf Deutsch geöffnet.",
                    _ => "Program bir sonraki açılışta Türkçe açılacak."
                };
                AppMessageBox.Show(not, ad, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exc)
            {
                // On failure the combo box keeps the new item even though the stored code is
                // unchanged.
                AppLog.Warn(exc, "Dil kaydedilemedi.");
                AppMessageBox.Show("Dil kaydedilemedi:\n\n" + exc.Message, "Dil Ayarları", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
        LisansDurumuYaz();
    }

    /// <summary>Lisans sayfasındaki KART özeti.</summary>
    private void LisansDurumuYaz()
    {
        // The card is created only on the first call and reused after that.
        if (LisansAlani.Content is not LisansKarti kart)
            LisansAlani.Content = kart = new LisansKarti();
        kart.Yenile(LisansWindow.Gorunum());
    }

    private void LisansPenceresiButton_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is modal, so the card is refreshed only after it closes and shows any license
        // change made there.
        new LisansWindow(false) { Owner = this }.ShowDialog();
        LisansDurumuYaz();
    }

    private void LoadOutputCardSettingsToUi()
    {
        var e = _settings.External;
        ExternalEmbeddedAudioCheckBox.IsChecked = e.EmbeddedAudio;
        ExternalVancCheckBox.IsChecked = e.Vanc;
        ExternalLowLatencyCheckBox.IsChecked = e.LowLatency;
        // A blank keyer maps to "default". If no item matches the value, `SelectedIndex` stays -1
        // and falls back to the first item.
        ExternalKeyerComboBox.SelectedValue = string.IsNullOrWhiteSpace(e.Keyer) ? "default" : e.Keyer;
        if (ExternalKeyerComboBox.SelectedIndex < 0) ExternalKeyerComboBox.SelectedIndex = 0;
        // The task is discarded, so this method returns before the scan finishes.
        _ = RefreshOutputCardsAsync(e.DecklinkDevice);
    }

    private async Task RefreshOutputCardsAsync(int selectDevice)
    {
        ExternalDecklinkComboBox.Items.Clear();
        ExternalDecklinkComboBox.Items.Add("Kartlar aranıyor...");
        ExternalDecklinkComboBox.SelectedIndex = 0;
        ExternalDecklinkComboBox.IsEnabled = false;

        // The scan runs on the thread pool. The await resumes on the WPF dispatcher, so the item
        // changes below happen on the UI thread.
        var cards = await Task.Run(DeckLinkScanner.ScanOutputs);

        ExternalDecklinkComboBox.Items.Clear();
        ExternalDecklinkComboBox.IsEnabled = true;
        foreach (var card in cards) ExternalDecklinkComboBox.Items.Add(card);
        // Sürücüden tek kart bile alınamadıysa elle rakam; bilinen kartlı kurulumda gereksiz.
        if (!cards.Any(c => !c.IsUnsupported))
            for (int d = 1; d <= 8; d++) ExternalDecklinkComboBox.Items.Add(new ManualPort { Number = d });

        // First the supported card or manual port numbered `selectDevice` is chosen, else the
        // first supported card or manual port, else null. Example: saved 3 with supported cards 1
        // and 2 selects card 1.
        object? selected = ExternalDecklinkComboBox.Items.Cast<object>()
            .FirstOrDefault(o => (o is OutputCardInfo oc && !oc.IsUnsupported && oc.DeviceNumber == selectDevice)
                              || (o is ManualPort mp && mp.Number == selectDevice))
            ?? ExternalDecklinkComboBox.Items.Cast<object>()
                .FirstOrDefault(o => (o is OutputCardInfo oc2 && !oc2.IsUnsupported) || o is ManualPort);
        ExternalDecklinkComboBox.SelectedItem = selected;
        UpdateOutputCardInfo();

        // Ek çıkışlar: taranan kartlardan port panelini doldur
        FillExtraPorts(cards);
    }

    /// <summary>
    /// Builds one row per port, ordered by number: a checkbox labelled with the port plus a source
    /// combo box.
    /// </summary>
    private void FillExtraPorts(List<OutputCardInfo> cards)
    {
        ExternalExtraPortsPanel.Children.Clear();
        var kaydedilenler = _settings.External.ExtraPorts ?? new List<ExternalExtraPort>();
        var portlar = cards.Where(c => !c.IsUnsupported)
            .Select(c => (No: c.DeviceNumber, Etiket: c.ToString() ?? "")).ToList();
        // Sürücü port sayısını vermediyse 1-8 elle; kaydedilen portlar listede yoksa ona da satır açılsın.
        if (portlar.Count == 0)
            portlar = Enumerable.Range(1, 8).Select(i => (No: i, Etiket: $"{i}. port (kart bulunamadı, elle)")).ToList();
        // Saved ports missing from the list still get a row, so their settings stay visible.
        // Example: saved 5 with scanned 1 and 2 gives rows 1, 2, 5.
        foreach (var k in kaydedilenler.Where(k => portlar.All(p => p.No != k.Device)))
            portlar.Add((k.Device, $"{k.Device}. port (şu an bulunamadı)"));
        foreach (var (no, etiket) in portlar.OrderBy(p => p.No))
        {
            var kayit = kaydedilenler.FirstOrDefault(k => k.Device == no);
            // The box is checked when a saved entry exists, and `Tag` keeps the port number.
            var ch = new CheckBox { Content = etiket, IsChecked = kayit != null, VerticalAlignment = VerticalAlignment.Center, Tag = no };
            var src = new ComboBox { Width = 170, Margin = new Thickness(10, 0, 0, 0), SelectedValuePath = "Tag" };
            src.Items.Add(new ComboBoxItem { Content = "Program", Tag = "program" });
            src.Items.Add(new ComboBoxItem { Content = "Temiz program", Tag = "temiz" });
            // Only a saved source of "temiz" selects the clean program; any other or missing
            // source shows "program".
            src.SelectedValue = kayit?.Source == "temiz" ? "temiz" : "program";
            var satir = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            // The combo box is added first and docked right, so the checkbox, as the last child,
            // fills the remaining width.
            DockPanel.SetDock(src, Dock.Right);
            satir.Children.Add(src);
            satir.Children.Add(ch);
            ExternalExtraPortsPanel.Children.Add(satir);
        }
    }
}
