/*
 * Shows the local web interface in a WebView2 control inside a dark WPF window, with a cover panel
 * that reports status while connecting. On Loaded, BaslatAsync creates the WebView2 environment
 * and confines navigation to the loopback server on YerelPort. BaglanAsync then probes
 * /api/oturum, may start the bundled server and wait for it, registers the desktop key script and
 * navigates. If WebView2 cannot start, the address opens in the default browser instead. Closing
 * asks the page for a leave warning first, and the window's position and size are restored from
 * and saved to a JSON file under the data root.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Dil = LanviTec.App.Core.Dil;

namespace LanviTec.Studio;

/// <summary>
/// lorvaLix: lanviTec'nun web arayüzünü yerleşik Edge tarayıcı bileşeni
/// (WebView2) üzerinde gösteren, modern, tarayıcı çubuğu içermeyen masaüstü
/// pencerelerinin ortak sarmalayıcısı.
/// </summary>
public sealed class AnaPencere : Window
{
    private readonly StudioAyarlari _ayar;
    private readonly WebView2 _web;
    private readonly Border _perde;
    private readonly TextBlock _perdeBaslik;
    private readonly TextBlock _perdeMetin;
    private readonly Button _tekrar;
    /// <summary>
    /// Set once closing has been confirmed, so the second Close call made by Pencere_Closing passes
    /// straight through.
    /// </summary>
    private bool _kapatOnaylandi = false;
    /// <summary>
    /// Server process this window started, kept so SunucuyuBaslat does not start a second one while
    /// this one is still running.
    /// </summary>
    private Process? _kendiSunucum;
    /// <summary>
    /// Identifier of the registered key script, needed to remove it before a new key is registered
    /// on reconnect.
    /// </summary>
    private string? _anahtarBetigi;
    /// <summary>
    /// Last state other than minimized, so a close while minimized still records whether the window
    /// was maximized.
    /// </summary>
    private WindowState _sonDurum = WindowState.Normal;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public AnaPencere(StudioAyarlari ayar)
    {
        _ayar = ayar;
        Title = ayar.Baslik;
        Width = 1500;
        Height = 920;
        MinWidth = 900;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Runs after the default size and centering above, so a valid saved placement overrides
        // them.
        YerlesimiYukle();
        Background = new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11));
        // A missing icon resource is ignored and the window opens without it.
        try { Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/ikon.ico")); } catch { }

        _web = new WebView2();

        // Bağlanma/sunucu bekleme sırasında gösterilen perde...
        _perdeBaslik = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextAlignment = TextAlignment.Center };
        _perdeMetin = new TextBlock
        {
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(0x8E, 0x96, 0x9E)),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520,
            Margin = new Thickness(0, 10, 0, 16)
        };
        _tekrar = new Button { Content = Dil.Ceviri.T("Tekrar dene"), Padding = new Thickness(18, 6, 18, 6), HorizontalAlignment = HorizontalAlignment.Center };
        // Retry may start the server again, so a server process that has exited can be relaunched.
        _tekrar.Click += async (_, _) => await BaglanAsync(true);
        _perde = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11)),
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { _perdeBaslik, _perdeMetin, _tekrar }
            }
        };

        // The cover is added after the browser so it is drawn on top of it; collapsing the cover
        // reveals the page.
        Content = new Grid { Children = { _web, _perde } };

        Loaded += async (_, _) => await BaslatAsync();
        Closing += Pencere_Closing;
        Closed += (_, _) => { try { _web.Dispose(); } catch { } };
        // Minimized is never stored, so _sonDurum only holds Normal or Maximized.
        StateChanged += (_, _) => { if (WindowState != WindowState.Minimized) _sonDurum = WindowState; };
        // Added after Pencere_Closing, so it sees that handler's Cancel; placement is saved only
        // on a close that actually goes ahead, including the confirmed second Close.
        Closing += (_, e) => { if (!e.Cancel) YerlesimiKaydet(); };
        // The window handle exists only from SourceInitialized on, so the title bar is darkened
        // here.
        SourceInitialized += (_, _) => KoyuBaslikCubugu();
    }

    private void PerdeGoster(string baslik, string metin, bool tekrarDugmesi)
    {
        _perdeBaslik.Text = baslik;
        _perdeMetin.Text = metin;
        _tekrar.Visibility = tekrarDugmesi ? Visibility.Visible : Visibility.Collapsed;
        _perde.Visibility = Visibility.Visible;
    }

    private async Task BaslatAsync()
    {
        PerdeGoster(_ayar.Baslik, "Bağlanılıyor…", false);
        try
        {
            // The browser profile lives in a fixed folder under local application data, so every
            // window of this program shares cookies and storage.
            var veriKlasoru = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LanviTec", "WebView2");
            var env = await CoreWebView2Environment.CreateAsync(null, veriKlasoru);
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            // Any failure here is reported as a missing runtime. The cover stays up with no retry
            // button, which also lets Pencere_Closing close the window without asking.
            PerdeGoster(
                _ayar.Baslik,
                "Bu bilgisayarda Microsoft Edge WebView2 bileşeni bulunamadı; pencere varsayılan tarayıcıda açılıyor.\n\n" + ex.Message,
                false);
            try
            {
                Process.Start(new ProcessStartInfo(_ayar.Adres) { UseShellExecute = true });
            }
            catch { }
            return;
        }

        var cw = _web.CoreWebView2;
        cw.Settings.AreDevToolsEnabled = false;
        cw.Settings.IsStatusBarEnabled = false;
        // Yerel alanlardaki metin girişlerinde kesme/kopya/yapıştırma/geri al/yinele sunulsun (tam Kes · Kopyala · Yapıştır · Yinele menüsü).
        cw.Settings.AreDefaultContextMenusEnabled = true;
        cw.Settings.IsZoomControlEnabled = true;
        cw.ContextMenuRequested += SagTikMenusu;
        cw.DocumentTitleChanged += (_, _) =>
            Title = string.IsNullOrWhiteSpace(cw.DocumentTitle) ? _ayar.Baslik : cw.DocumentTitle;
        // Bağlantı-içi "Yeni Pencere" açılmasın: normal tarayıcı sekmesi olarak varsayılan tarayıcıda açılsın.
        cw.NewWindowRequested += (_, e) =>
        {
            // Every new-window request is handled here so no popup window is ever created; only
            // http and https targets are passed to the default browser, and the rest are dropped.
            e.Handled = true;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && (u.Scheme == "http" || u.Scheme == "https"))
                try { Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); } catch { }
        };
        cw.NavigationStarting += (_, e) =>
        {
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u))
            {
                var yerel = u.Host == "127.0.0.1" && u.Port == _ayar.YerelPort;
                // about: and data: pages may load in place; any other navigation is cancelled, and
                // only http or https is handed to the shell.
                if (!yerel && u.Scheme != "about" && u.Scheme != "data")
                {
                    e.Cancel = true;
                    if (u.Scheme == "http" || u.Scheme == "https")
                        try { Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); } catch { }
                }
            }
        };

        await BaglanAsync(true);
    }

    /// <summary>Tarayıcı alanındaki sağ-tık menüsünde yalnız bu düzenleme ögeleri ve
    /// aralarındaki ayraçlar bırakılır; diğer tarayıcı ögeleri kaldırılır. Metin
    /// girilemeyen yerlerde ya da hiç öğe kalmazsa menü hiç gösterilmez.</summary>
    private static readonly HashSet<string> IzinliMenuOgeleri = new(StringComparer.OrdinalIgnoreCase)
    {
        "undo", "redo", "cut", "copy", "paste", "pasteAndMatchStyle", "selectAll", "emoji"
    };

    /// <summary>
    /// Setting Handled without adding items suppresses the menu altogether; any exception leaves
    /// the default menu untouched.
    /// </summary>
    private static void SagTikMenusu(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        try
        {
            var hedef = e.ContextMenuTarget;
            // Metin girilemeyen yerler (gezinti, bağlantı, görsel) için varsayılan/boş menü
            // hiç gösterilmesin; yalnız düzenleme yapılan alanlarda menü/öğeleri gösterilir.
            if (!hedef.IsEditable && !hedef.HasSelection)
            {
                e.Handled = true;
                return;
            }
            var ogeler = e.MenuItems;
            // Walks backwards so RemoveAt does not shift the items still to be checked.
            for (int i = ogeler.Count - 1; i >= 0; i--)
            {
                var oge = ogeler[i];
                if (oge.Kind != CoreWebView2ContextMenuItemKind.Separator && !IzinliMenuOgeleri.Contains(oge.Name))
                    ogeler.RemoveAt(i);
            }
            // Baştaki, sondaki ve art arda gelen ayraçlar temizlenir.
            for (int i = ogeler.Count - 1; i >= 0; i--)
                if (ogeler[i].Kind == CoreWebView2ContextMenuItemKind.Separator && (i == 0 || i == ogeler.Count - 1 || ogeler[i - 1].Kind == CoreWebView2ContextMenuItemKind.Separator))
                    ogeler.RemoveAt(i);
            if (ogeler.Count == 0) e.Handled = true;
        }
        catch { }
    }

    /// <summary>Yerel selvabex sunucusu yaşıyor mu? /api/oturum ucu yoklanarak ölçülür.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };

    /// <summary>
    /// A transport error or the 3-second client timeout counts as not responding; any non-success
    /// status does too.
    /// </summary>
    private async Task<bool> SunucuCevapVeriyorAsync()
    {
        try
        {
            using var yanit = await Http.GetAsync($"http://127.0.0.1:{_ayar.YerelPort}/api/oturum");
            return yanit.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private async Task BaglanAsync(bool sunucuBaslatilabilir)
    {
        PerdeGoster(_ayar.Baslik, "Bağlanılıyor…", false);
        // Sunucu cevap vermiyorsa pencere kendi yerel web sunucusunu açar ve hazır olmasını bekler.
        if (!await SunucuCevapVeriyorAsync() && sunucuBaslatilabilir && SunucuyuBaslat())
        {
            PerdeGoster(_ayar.Baslik, $"Playout kapalı görünüyor; web sunucusu bu pencere için başlatılıyor…", false);
            // Up to 40 probes 500 ms apart, roughly 20 seconds when probes fail quickly; each slow
            // probe can add up to 3 seconds more.
            for (var i = 0; i < 40 && !await SunucuCevapVeriyorAsync(); i++)
                await Task.Delay(500);
        }
        // Checked again even after starting the server, because the wait loop can end without a
        // successful probe.
        if (!await SunucuCevapVeriyorAsync())
        {
            PerdeGoster(
                "Web sunucusuna ulaşılamadı",
                $"lanviTec'nun web sunucusu bu bilgisayarda çalışmıyor (port {_ayar.YerelPort}).\n"
                + "Playout'u açın ya da Ayarlar > Web Erişimi'nde sunucunun açık olduğunu denetleyin.",
                true);
            return;
        }
        // Registered before navigating, so the very first document already gets the key.
        await MasaustuAnahtariniVerAsync();
        _perde.Visibility = Visibility.Collapsed;
        _web.CoreWebView2.Navigate(_ayar.Adres);
    }

    /// <summary>Sunucunun veri klasörüne yazdığı masaüstü anahtarını okur ve her belge
    /// oluşturulmadan önce, yalnız yerel sunucu kaynağındaki üst pencerede window
    /// nesnesine koyan betiği kaydeder.</summary>
    private async Task MasaustuAnahtariniVerAsync()
    {
        try
        {
            var dosya = Path.Combine(_ayar.VeriKoku, "data", "web", "masaustu-anahtari.txt");
            var anahtar = "";
            // Up to 10 reads 200 ms apart, about 2 seconds, giving a freshly started server time
            // to write the file.
            for (var i = 0; i < 10 && anahtar.Length == 0; i++)
            {
                try { if (File.Exists(dosya)) anahtar = File.ReadAllText(dosya).Trim(); } catch { }
                if (anahtar.Length == 0) await Task.Delay(200);
            }
            // The previous script is removed even when no new key is found, so an old key is not
            // injected into later documents.
            if (_anahtarBetigi != null)
            {
                _web.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(_anahtarBetigi);
                _anahtarBetigi = null;
            }
            // Only a 64-character hexadecimal key is used; anything else leaves no key script
            // registered.
            if (anahtar.Length != 64 || !anahtar.All(Uri.IsHexDigit)) return;
            // JSON serialization yields quoted, escaped string literals that can be embedded
            // safely in the script text.
            var kaynak = JsonSerializer.Serialize($"http://127.0.0.1:{_ayar.YerelPort}");
            var deger = JsonSerializer.Serialize(anahtar);
            _anahtarBetigi = await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                $"if (location.origin === {kaynak} && window.top === window) window.selvabexMasaustuAnahtari = {deger};");
        }
        catch { }
    }

    /// <summary>selvabex Playout kapalıyken web arayüzüne ulaşılsın diye, Studio'nun yanındaki
    /// Playout Studio sunucusunu oturumda bir kez başlat; ölürse tekrar açılır.</summary>
    private bool SunucuyuBaslat()
    {
        try
        {
            // A process started earlier that is still running counts as success without starting
            // another.
            if (_kendiSunucum is { HasExited: false }) return true;
            var yol = Path.Combine(AppContext.BaseDirectory, "web", "LanviTec.Server.exe");
            var ortam = Environment.GetEnvironmentVariable("SELVABEX_WEB_SERVER_EXE");
            // The environment variable path is used only when the bundled executable is missing
            // and the variable names an existing file.
            if (!File.Exists(yol) && !string.IsNullOrWhiteSpace(ortam) && File.Exists(ortam)) yol = ortam!;
            if (!File.Exists(yol)) return false;
            var si = new ProcessStartInfo(yol)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(yol)!,
            };
            si.ArgumentList.Add("--veri");
            si.ArgumentList.Add(_ayar.VeriKoku);
            si.ArgumentList.Add("--port");
            // The server gets Port and also serves this machine over HTTP on Port minus one,
            // YerelPort, where the window connects.
            si.ArgumentList.Add(_ayar.Port.ToString());
            // Sunucuya bu sürecin kimliği verilir.
            si.ArgumentList.Add("--playout-pid");
            si.ArgumentList.Add(Environment.ProcessId.ToString());
            // Sunucu yalnız yerel bağlantılara hizmet etsin.
            si.ArgumentList.Add("--yalniz-yerel");
            _kendiSunucum = Process.Start(si);
            // Success means only that the process was launched; BaglanAsync still waits for it to
            // answer.
            return _kendiSunucum is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// async void handler: e.Cancel is set before the first await, because WPF reads Cancel as soon
    /// as the handler returns at that await. The close is then repeated by calling Close after the
    /// page has been asked.
    /// </summary>
    private async void Pencere_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closes immediately once confirmed, when WebView2 never initialised, or while the cover
        // is shown because no page is loaded.
        if (_kapatOnaylandi || _web.CoreWebView2 is null || _perde.Visibility == Visibility.Visible)
            return;

        // Sayfaya kapanmadan önce bir uyarısı olup olmadığı sorulur; varsa kapatma onaylatılır.
        e.Cancel = true;
        string uyari = "";
        try
        {
            // The page may expose a function that returns warning text; an absent function or
            // empty result gives ''.
            var sonuc = await _web.CoreWebView2.ExecuteScriptAsync(
                "(window.selvabexAyrilmaUyarisi && window.selvabexAyrilmaUyarisi()) || ''");
            // ExecuteScriptAsync returns JSON. A non-string result makes Deserialize throw, which
            // is caught and treated as no warning.
            uyari = JsonSerializer.Deserialize<string>(sonuc) ?? "";
        }
        catch { }

        // No is the default button. Anything other than Yes keeps the window open, and
        // _kapatOnaylandi stays false so the page is asked again next time.
        if (!string.IsNullOrWhiteSpace(uyari) && MessageBox.Show(
                this, Dil.Ceviri.T(uyari + "\n\nYine de kapatılsın mı?"), Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            != MessageBoxResult.Yes)
            return;

        _kapatOnaylandi = true;
        Close();
    }

    /// <summary>
    /// One file per interface, for example data/pencere-studio-kj.json under the data root.
    /// </summary>
    private string YerlesimDosyasi => Path.Combine(_ayar.VeriKoku, "data", "pencere-studio-" + _ayar.Uygulama + ".json");

    private void YerlesimiYukle()
    {
        try
        {
            if (!File.Exists(YerlesimDosyasi)) return;
            var y = JsonSerializer.Deserialize<Yerlesim>(File.ReadAllText(YerlesimDosyasi));
            // Saved sizes under 300 by 200 are ignored.
            if (y is null || y.Gen < 300 || y.Yuk < 200) return;
            var ekran = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            // A 200 by 40 strip, 60 right of and 10 below the saved top-left corner, must touch
            // the virtual screen. A window saved on a monitor that is no longer attached therefore
            // opens centred.
            if (!ekran.IntersectsWith(new Rect(y.Sol + 60, y.Ust + 10, 200, 40))) return;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = y.Sol; Top = y.Ust; Width = y.Gen; Height = y.Yuk;
            // Maximizing is deferred to SourceInitialized so the normal bounds set above stay as
            // the restore size.
            if (y.Buyuk) SourceInitialized += (_, _) => WindowState = WindowState.Maximized;
        }
        catch { }
    }

    private void YerlesimiKaydet()
    {
        try
        {
            // When maximized or minimized, RestoreBounds gives the normal-state rectangle to save.
            var alan = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            if (alan.IsEmpty || double.IsNaN(alan.Left)) return;
            // When minimized, the last non-minimized state decides whether to reopen maximized.
            var buyuk = (WindowState == WindowState.Minimized ? _sonDurum : WindowState) == WindowState.Maximized;
            File.WriteAllText(YerlesimDosyasi, JsonSerializer.Serialize(new Yerlesim(alan.Left, alan.Top, alan.Width, alan.Height, buyuk)));
        }
        catch { }
    }

    private sealed record Yerlesim(double Sol, double Ust, double Gen, double Yuk, bool Buyuk);

    private void KoyuBaslikCubugu()
    {
        try
        {
            // DWM attribute for an immersive dark title bar; on systems that do not support it the
            // call simply has no effect.
            const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
            int koyu = 1;
            DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref koyu, 4);
        }
        catch { }
    }
}
