/*
 * Builds a small language-choice window in code, with one list entry per language in Ceviri.Diller
 * and the active one preselected, plus an OK button that saves the choice. OK and a double-click
 * on the list take the same path. Once a language is picked, the dialog ends with DialogResult
 * true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanviTec.App.Core.Dil;
using LanviTec.App.Core.Logging;
using LanviTec.App.Helpers;
using LanviTec.App.Views.Common;

namespace LanviTec.App.Core.Ui;

/// <summary>İlk açılış: arayüz dili seçilir ve veri köküne kalıcı yazılır (Ceviri.Kaydet).
/// Seçilmeden kapatılırsa dil yazılmaz; App işletim sistemi dilini kullanır.</summary>
public sealed class IlkAcilisWindow : Window
{
    public IlkAcilisWindow()
    {
        Title = "lanviTec";
        Width = 420; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(27, 27, 27)); Foreground = new SolidColorBrush(Color.FromRgb(214, 214, 214));

        // Ceviri.Aktif holds the OS language that App loaded for now, so it is selected first.
        var liste = new ListBox { Margin = new Thickness(0, 10, 0, 0), FontSize = 16 };
        // Ceviri.Adlar and Ceviri.Diller are read at the same index: the name is displayed, and
        // the code is kept in Tag.
        for (int i = 0; i < Ceviri.Diller.Length; i++)
            liste.Items.Add(new ListBoxItem { Content = Ceviri.Adlar[i], Tag = Ceviri.Diller[i], IsSelected = Ceviri.Diller[i] == Ceviri.Aktif, Padding = new Thickness(8, 6, 8, 6) });

        var devam = new Button { Content = "OK", Height = 36, MinWidth = 110, Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
        // Set as a resource reference, so the style is looked up in the application resources
        // rather than copied once here.
        devam.SetResourceReference(StyleProperty, "PrimaryButtonStyle");
        devam.Click += (_, _) =>
        {
            // With nothing selected, the click does nothing and the window stays open.
            if (liste.SelectedItem is not ListBoxItem { Tag: string kod }) return;
            try
            {
                Ceviri.Kaydet(AppPaths.ProgramDataRoot, kod);
                AppLog.Info("İlk açılış: arayüz dili " + kod);
            }
            catch (Exception ex) { AppLog.Warn(ex, "Dil kaydedilemedi."); }
            // Set even when saving failed, so the window still closes and the failure shows only
            // in the log.
            DialogResult = true;
        };
        // Raising Click reuses the OK handler, so a double-click saves exactly as OK does.
        liste.MouseDoubleClick += (_, _) => devam.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var icerik = new StackPanel { Margin = new Thickness(22) };
        icerik.Children.Add(new TextBlock { Text = "lanviTec", FontSize = 24, FontWeight = FontWeights.Bold });
        icerik.Children.Add(new TextBlock { Text = "Dil · Language · Sprache", Margin = new Thickness(0, 8, 0, 0) });
        icerik.Children.Add(liste);
        icerik.Children.Add(devam);
        Content = icerik;
        WindowTheme.Apply(this);
    }
}
