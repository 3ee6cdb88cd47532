/*
 * Builds a license dialog entirely in code, with a status card, a key entry panel, a message line,
 * a machine list and rows of buttons. Each button handler awaits a call on the static Lisans
 * service, re-enables its button, then calls Yenile, which derives every panel's and button's
 * visibility from Lisans.Durum and Lisans.Engel. When opened at program start, the window hands
 * its outcome back through DialogResult, and during a trial a 30-second countdown picks the trial
 * unless the user clicks or types. Otherwise it is an owned window that simply closes.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Selvabex.Arayuz;
using Selvabex.Lisanslama;
using LanviTec.App.Core.Lisanslama;

namespace LanviTec.App.Views.Common;

/// <summary>Ürün lisans ekranı: anahtar ya da deneme.</summary>
public sealed class LisansWindow : Window
{
    /// <summary>
    /// True when shown at program start; it changes placement, taskbar presence, the close button's
    /// text and result, the trial button and countdown, and whether a successful activation ends
    /// the dialog.
    /// </summary>
    private readonly bool _baslangic;
    private readonly LisansKarti _kart;
    private readonly StackPanel _anahtarPaneli;
    private readonly TextBox _anahtar;
    private readonly TextBlock _mesaj;
    private readonly TextBlock _makineler;
    private readonly Button _etkinlestir, _tasi, _yeniden, _denetle, _birak, _degistir, _deneme, _kapat;
    /// <summary>
    /// Ticks once per second. It is started only in Loaded, at startup, while the status is a
    /// running trial.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _sayac = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Seconds left before the trial is chosen automatically. It only counts down from 30 and is
    /// never reset.
    /// </summary>
    private int _kalan = 30;
    /// <summary>
    /// Taken from a "dolu" activation reply; while it is null, _tasi stays hidden.
    /// </summary>
    private string? _tasimaAdresi;

    private static Brush Firca(byte r, byte g, byte b) => new SolidColorBrush(Color.FromRgb(r, g, b));
    private static readonly Brush Yesil = Firca(4, 191, 106), Turuncu = Firca(216, 149, 73), Kirmizi = Firca(255, 107, 107);

    /// <summary>
    /// Gives every button the same size. ana applies PrimaryButtonStyle by resource reference, so
    /// the style is looked up dynamically, and kimlik lets UI automation find the button.
    /// </summary>
    private static Button Dugme(string metin, string kimlik, bool ana = false)
    {
        var b = new Button
        {
            Content = metin, Height = 36, MinWidth = 110, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(0, 0, 8, 0),
        };
        if (ana) b.SetResourceReference(StyleProperty, "PrimaryButtonStyle");
        AutomationProperties.SetAutomationId(b, kimlik);
        return b;
    }

    public LisansWindow(bool baslangic)
    {
        _baslangic = baslangic;
        Title = "lanviTec — Lisans";
        Width = 660; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        // At startup there is no owner window, so it centers on the screen and shows in the
        // taskbar.
        WindowStartupLocation = baslangic ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        ShowInTaskbar = baslangic;
        Background = Firca(27, 27, 27); Foreground = Firca(214, 214, 214);

        _anahtar = new TextBox { Height = 36, FontSize = 16, FontFamily = new FontFamily("Consolas"), VerticalContentAlignment = VerticalAlignment.Center, CharacterCasing = CharacterCasing.Upper };
        _mesaj = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        _makineler = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        _kart = new LisansKarti { Margin = new Thickness(0, 4, 0, 14) };
        _anahtarPaneli = new StackPanel();
        AutomationProperties.SetAutomationId(_anahtar, "ls-anahtar");
        AutomationProperties.SetAutomationId(_mesaj, "ls-mesaj");

        _anahtarPaneli.Children.Add(new TextBlock { Text = "Lisans anahtarı", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 5) });
        var satir = new DockPanel();
        _etkinlestir = Dugme("Etkinleştir", "ls-etkinlestir", true); _etkinlestir.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(_etkinlestir, Dock.Right);
        // The right-docked button is added before the text box because a DockPanel's last child
        // fills the remaining width.
        satir.Children.Add(_etkinlestir); satir.Children.Add(_anahtar);
        _anahtarPaneli.Children.Add(satir);
        _anahtarPaneli.Children.Add(new TextBlock { Text = "Anahtar e-postanızdadır. Etkinleştirme için internet gerekir.", FontSize = 12, Foreground = Firca(142, 150, 158), Margin = new Thickness(0, 5, 0, 0), TextWrapping = TextWrapping.Wrap });

        _tasi = Dugme("Bu bilgisayara taşı", "ls-tasi");
        _yeniden = Dugme("Yeniden dene", "ls-yeniden");
        // These two appear only after a "dolu" activation reply; _denetle's visibility is left to
        // Yenile.
        _tasi.Visibility = _yeniden.Visibility = Visibility.Collapsed;
        _denetle = Dugme("Yeniden dene", "ls-denetle");

        _birak = Dugme("Lisansı bu bilgisayardan kaldır", "ls-birak");
        _deneme = Dugme("Deneme ile devam", "ls-deneme");
        // No right margin, because this is the rightmost button in the bottom row.
        _kapat = Dugme(baslangic ? "Programdan çık" : "Kapat", "ls-kapat"); _kapat.Margin = new Thickness(0);

        _degistir = Dugme(OrtakMetin.T("ls_degistir"), "ls-degistir");
        // Yenile hides the key panel once licensed, and this button brings it back so a licensed
        // user can enter a different key.
        _degistir.Click += (_, _) => { _anahtarPaneli.Visibility = Visibility.Visible; _degistir.Visibility = Visibility.Collapsed; _anahtar.Focus(); _anahtar.SelectAll(); };

        var icerik = new StackPanel { Margin = new Thickness(22) };
        icerik.Children.Add(new TextBlock { Text = "lanviTec", FontSize = 24, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
        icerik.Children.Add(_kart);
        icerik.Children.Add(_anahtarPaneli);
        icerik.Children.Add(_mesaj);
        icerik.Children.Add(_makineler);

        var eylemSatiri1 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        eylemSatiri1.Children.Add(_tasi); eylemSatiri1.Children.Add(_yeniden);
        eylemSatiri1.Children.Add(_denetle);
        icerik.Children.Add(eylemSatiri1);

        var alt = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
        var sol = new StackPanel { Orientation = Orientation.Horizontal };
        sol.Children.Add(_birak);
        sol.Children.Add(_degistir);
        var es = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        es.Children.Add(_deneme); es.Children.Add(_kapat);
        // Docked right and added before sol for the same last-child-fill reason as the key row.
        DockPanel.SetDock(es, Dock.Right);
        alt.Children.Add(es);
        alt.Children.Add(sol);
        icerik.Children.Add(alt);
        Content = icerik;
        WindowTheme.Apply(this);

        // Prefills the saved key, or empty if none, so a retry needs no retyping.
        _anahtar.Text = Lisans.KayitliAnahtar ?? "";

        // Tıklamalar.
        _etkinlestir.Click += async (_, _) => await EtkinlestirAsync();
        _yeniden.Click += async (_, _) => await EtkinlestirAsync();
        _denetle.Click += async (_, _) =>
        {
            _denetle.IsEnabled = false;
            Mesaj("Lisans sunucusuna bağlanılıyor…", false);
            await Lisans.AcilisAsync(false);
            _denetle.IsEnabled = true;
            Yenile();
            // At startup, a check that now finds a license ends the dialog with true.
            if (Lisans.Durum == LisansDurumu.Lisansli && _baslangic)
            {
                Bitir(true);
                return;
            }
            // If the trial is still over for a reason other than expiry or a virtual machine, such
            // as no internet or a wrong clock, the check is reported as unreachable. Otherwise the
            // message is cleared.
            Mesaj(Lisans.Durum == LisansDurumu.DenemeBitti && Lisans.Engel != DenemeEngeli.SureDoldu && Lisans.Engel != DenemeEngeli.SanalMakine ? "Lisans sunucusuna ulaşılamadı." : "", true);
        };
        // Pressing Enter in the key box activates as well.
        _anahtar.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await EtkinlestirAsync(); };
        // Opens the transfer address with its shell handler. Any failure is swallowed, so the
        // dialog stays open.
        _tasi.Click += (_, _) => { if (_tasimaAdresi != null) try { Process.Start(new ProcessStartInfo(_tasimaAdresi) { UseShellExecute = true }); } catch { } };

        _birak.Click += async (_, _) =>
        {
            // Any answer other than Yes cancels without contacting the service.
            if (AppMessageBox.Show("Lisans bu bilgisayardan kaldırılsın mı?\n\nBaşka bir bilgisayarda etkinleştirebilirsiniz.", "Lisans", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            _birak.IsEnabled = false;
            var br = await Lisans.BirakAsync();
            _birak.IsEnabled = true;
            // Only the status "birakildi" counts as success. Any other status shows the service's
            // own message in red.
            Mesaj(br.Durum == "birakildi" ? "Lisans bu bilgisayardan kaldırıldı." : "İşlem yapılamadı: " + br.Mesaj, br.Durum != "birakildi");
            Yenile();
        };
        _deneme.Click += (_, _) => Bitir(true);
        _kapat.Click += (_, _) =>
        {
            // At startup, this returns true only when licensed, so "Programdan çık" yields false
            // and "Devam" yields true.
            if (_baslangic) Bitir(Lisans.Durum == LisansDurumu.Lisansli);
            else Close();
        };
        Closing += (_, _) =>
        {
            _sayac.Stop();
            // Closing from the title bar leaves DialogResult null. At startup it is then true
            // unless the trial has ended, so closing during a running trial continues in trial
            // mode.
            if (_baslangic && DialogResult is null) DialogResult = Lisans.Durum != LisansDurumu.DenemeBitti;
        };

        // 30 sn içinde bir şey yapılınca sayaç durur.
        PreviewMouseDown += (_, _) => SayaciDurdur();
        PreviewKeyDown += (_, _) => SayaciDurdur();
        // Pre-decrement: the first tick shows "Deneme ile devam (29)", and the 30th tick reaches 0
        // and picks the trial.
        _sayac.Tick += (_, _) => { if (--_kalan <= 0) { Bitir(true); return; } DenemeYaz(); };

        Loaded += (_, _) =>
        {
            // Activating and toggling Topmost brings the window in front of other windows without
            // keeping it on top.
            Activate(); Topmost = true; Topmost = false;
            if (Lisans.Durum != LisansDurumu.Lisansli) { _anahtar.Focus(); _anahtar.SelectAll(); }
            if (_baslangic && Lisans.Durum == LisansDurumu.Deneme) _sayac.Start();
        };
        // Sets the initial visibility before the window is shown.
        Yenile();
    }

    private void Bitir(bool sonuc)
    {
        _sayac.Stop();
        // Setting DialogResult throws InvalidOperationException when the window was not shown as a
        // dialog, so it falls back to a plain Close.
        try { DialogResult = sonuc; } catch (InvalidOperationException) { Close(); }
    }

    private void SayaciDurdur()
    {
        // Once stopped, further input does nothing here, keeping the plain label.
        if (!_sayac.IsEnabled) return;
        _sayac.Stop();
        DenemeYaz();
    }

    private void DenemeYaz()
    {
        // The count shows only while running and between 1 and 29. At 30, before the first tick,
        // and after stopping, the label is plain.
        _deneme.Content = _sayac.IsEnabled && _kalan > 0 && _kalan < 30 ? $"Deneme ile devam ({_kalan})" : "Deneme ile devam";
    }

    // ---- Görünüm ----

    private void Yenile()
    {
        // The key panel and _degistir are mutually exclusive, _birak needs a license, and _deneme
        // needs startup with a running trial.
        _kart.Yenile(Gorunum());
        // Anahtarla açılmışsa anahtar ekranı geri gelmez.
        bool ready = Lisans.Durum == LisansDurumu.Lisansli;
        _anahtarPaneli.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
        _degistir.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;

        _birak.Visibility = Lisans.Durum == LisansDurumu.Lisansli ? Visibility.Visible : Visibility.Collapsed;
        _deneme.Visibility = _baslangic && Lisans.Durum == LisansDurumu.Deneme ? Visibility.Visible : Visibility.Collapsed;
        // Only the internet and clock blockers can clear on a retry, so only they show the recheck
        // button.
        _denetle.Visibility = Lisans.Durum == LisansDurumu.DenemeBitti && Lisans.Engel is DenemeEngeli.InternetGerekli or DenemeEngeli.SaatYanlis
            ? Visibility.Visible : Visibility.Collapsed;
        // Only at startup does the close button's text follow the status; otherwise it stays
        // "Kapat".
        if (_baslangic) _kapat.Content = Lisans.Durum == LisansDurumu.Lisansli ? "Devam" : "Programdan çık";
    }

    /// <summary>
    /// Snapshot of the current license state for the card. Missing owner or key become empty
    /// strings, nullable dates pass through, and the final list is always empty here.
    /// </summary>
    public static LisansGorunumu Gorunum() => new(
        Lisans.Durum, EngelMetni(Lisans.Engel), Lisans.DenemeKalanGun,
        Lisans.Gecerli?.Sahip ?? "", Lisans.KayitliAnahtar ?? "", Lisans.Gecerli?.LisansBitis,
        Lisans.GuncellemeBitis, Lisans.GuncellemeHakkiVar, Lisans.Gecerli?.BelirtecBitis, Lisans.BilgisayarAdi,
        Array.Empty<(string, string)>());

    /// <summary>
    /// Any blocker not listed, including expiry, falls to the default expired-trial text.
    /// </summary>
    public static string EngelMetni(DenemeEngeli e) => e switch
    {
        DenemeEngeli.InternetGerekli => "30 günlük denemeyi başlatmak için bir kez internet bağlantısı gerekir. İnternete bağlanıp yeniden deneyin ya da lisans anahtarınızı girin.",
        DenemeEngeli.SaatYanlis => "Bilgisayarın tarihi ya da saati geri kalmış. Saati düzeltip yeniden deneyin ya da lisans anahtarınızı girin.",
        DenemeEngeli.SanalMakine => "Deneme sürümü sanal makinede kullanılamaz. Devam etmek için lisans anahtarınızı girin.",
        _ => "Deneme süresi doldu. Devam etmek için lisans anahtarınızı girin.",
    };

    // ---- Etkinleştir ----

    private void Mesaj(string s, bool hata)
    {
        _mesaj.Text = s;
        // Red marks an error and green marks progress or success.
        _mesaj.Foreground = hata ? Kirmizi : Yesil;
    }

    private async Task EtkinlestirAsync()
    {
        // Activating counts as interaction and stops the countdown.
        SayaciDurdur();
        var anahtar = _anahtar.Text.Trim();
        // The key is trimmed first, so "  ABC " becomes "ABC" with length 3 and is rejected
        // without contacting the server.
        if (anahtar.Length < 8) { Mesaj("Lisans anahtarını yazın.", true); return; }
        // Both activate buttons are disabled during the await so a second click cannot resend.
        // They are re-enabled whatever the reply.
        _etkinlestir.IsEnabled = _yeniden.IsEnabled = false;
        Mesaj("Lisans sunucusuna bağlanılıyor…", false);
        var s = await Lisans.EtkinlestirAsync(anahtar);
        _etkinlestir.IsEnabled = _yeniden.IsEnabled = true;
        // Clears details left over from an earlier "dolu" reply before showing the new one.
        _makineler.Visibility = _tasi.Visibility = _yeniden.Visibility = Visibility.Collapsed;
        switch (s.Durum)
        {
            case "tamam":
                Mesaj("Lisans etkinleştirildi.", false);
                Yenile();
                // At startup it waits 900 ms so the success message can be read, then ends with
                // true.
                if (_baslangic) { await Task.Delay(900); Bitir(true); }
                break;
            case "dolu":
                Mesaj("Bu lisans başka bir bilgisayarda kullanılıyor. Bu bilgisayara taşıyabilirsiniz.", true);
                // One bullet line per machine: its id, or "?" when empty, followed by its last
                // time formatted as day.month.year hour:minute.
                _makineler.Text = string.Join("\n", s.Makineler.Select(m => "• " + (m.PcId.Length > 0 ? m.PcId : "?") + "  (" + m.Son.ToString("dd.MM.yyyy HH:mm") + ")"));
                _tasimaAdresi = s.TasimaAdresi;
                _makineler.Visibility = _yeniden.Visibility = Visibility.Visible;
                _tasi.Visibility = _tasimaAdresi != null ? Visibility.Visible : Visibility.Collapsed;
                break;
            case "gecersiz": Mesaj("Lisans anahtarı geçersiz ya da başka bir selvabex ürününe ait.", true); break;
            case "suresi-doldu": Mesaj("Bu lisansın süresi dolmuş.", true); break;
            // Any unrecognized status shows the service's own message.
            default: Mesaj("İşlem yapılamadı: " + s.Mesaj, true); break;
        }
    }
}
