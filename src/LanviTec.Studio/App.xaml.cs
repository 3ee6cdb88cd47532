/*
 * Starts the application: it installs a handler that shows any unhandled UI-thread exception in a
 * message box and keeps running, then reads the settings from arguments and environment, loads
 * translations from the data root and opens a single AnaPencere. StudioAyarlari holds the chosen
 * interface, port, data root and start page, and derives the loopback port, window title and start
 * address from them.
 */
using System.IO;
using System.Windows;
using Dil = LanviTec.App.Core.Dil;

namespace LanviTec.Studio;

/// <summary>
/// lorvaLix: lanviTec'nun web arayüzünü yerleşik Edge tarayıcı bileşeni
/// (WebView2) üzerinde gösteren, modern, tarayıcı çubuğu içermeyen masaüstü
/// pencerelerinin ortak sarmalayıcısı.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, ex) =>
        {
            MessageBox.Show(
                Dil.Ceviri.T("Beklenmeyen hata:\n\n" + ex.Exception.Message),
                "lorvaLix", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message box is
            // closed.
            ex.Handled = true;
        };
        var ayar = StudioAyarlari.Oku(e.Args);
        // Settings are read first because the translations are loaded from their data root.
        Dil.Ceviri.Yukle(Dil.Ceviri.Oku(ayar.VeriKoku));
        Dil.CeviriWpf.Kur();
        var pencere = new AnaPencere(ayar);
        MainWindow = pencere;
        pencere.Show();
    }
}

/// <summary>Hangi selvabex Playout web sunucusuna, hangi arayüzle bağlanılacağı.</summary>
public sealed class StudioAyarlari
{
    /// <summary>kj: Anlık Grafik (CanlıKj), medya: Medya Yönetimi, yayin: Yayın İzleme.</summary>
    public string Uygulama { get; init; } = "kj";

    /// <summary>Playout web sunucusu portu (varsayılan 8750).</summary>
    public int Port { get; init; } = 8750;

    public string VeriKoku { get; init; } = "";
    public string Sayfa { get; init; } = "";

    /// <summary>Masaüstü penceresinin bağlandığı yerel (loopback) port.</summary>
    public int YerelPort => Port - 1;
    public string Baslik => Uygulama switch
{
    "medya" => "selvabex Medya Yönetimi",
    "yayin" => "selvabex Yayın İzleme",
    _ => "selvabex KJ Studio"
};
    public string Adres => $"http://127.0.0.1:{YerelPort}/?uygulama={Uygulama}&masaustu=1" + (Sayfa.Length > 0 ? "#/" + Sayfa : "");

    public static StudioAyarlari Oku(string[] args)
    {
        var uygulama = "kj";
        var sayfa = "";
        int? port = null;
        string? veri = Environment.GetEnvironmentVariable("SELVABEX_DATA_ROOT");
        for (int i = 0; i < args.Length; i++)
        {
            // A recognised option consumes the next argument through i++. An option lacking a
            // valid value, such as --port abc, consumes nothing, and abc is then read as an
            // unknown argument.
            string? deger = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--uygulama" when deger != null: uygulama = deger.Trim().ToLowerInvariant(); i++; break;
                case "--port" when deger != null && int.TryParse(deger, out int p): port = p; i++; break;
                case "--veri" when deger != null: veri = deger; i++; break;
                case "--sayfa" when deger != null: sayfa = deger.Trim().ToLowerInvariant(); i++; break;
            }
        }
        // Any unknown interface name falls back to kj.
        if (uygulama != "kj" && uygulama != "medya" && uygulama != "yayin") uygulama = "kj";
        // A relative data path is resolved against the current directory.
        veri = string.IsNullOrWhiteSpace(veri)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanviTec")
            : Path.GetFullPath(veri);
        if (port == null && int.TryParse(Environment.GetEnvironmentVariable("SELVABEX_WEB_PORT"), out int ep)) port = ep;
        // Order of precedence: the command line, then SELVABEX_WEB_PORT, then WebServer.Port in
        // settings.json, then 8750.
        port ??= AyardanPort(veri) ?? 8750;
        // Only these start pages are kept; any other value opens the default page.
        if (sayfa != "haber-bandi" && sayfa != "kj/canli" && sayfa != "listeler" && sayfa != "medya") sayfa = "";
        return new StudioAyarlari { Uygulama = uygulama, Port = port.Value, VeriKoku = veri, Sayfa = sayfa };
    }

    private static int? AyardanPort(string veriKoku)
    {
        try
        {
            var yol = Path.Combine(veriKoku, "data", "settings.json");
            if (!File.Exists(yol)) return null;
            using var belge = System.Text.Json.JsonDocument.Parse(File.ReadAllText(yol));
            // Only an integer from 2 to 65535 is accepted from settings.json. The command-line and
            // environment ports are not range-checked.
            if (belge.RootElement.TryGetProperty("WebServer", out var webSunucu)
                && webSunucu.TryGetProperty("Port", out var p)
                && p.TryGetInt32(out var port)
                && port is > 1 and < 65536)
            {
                return port;
            }
        }
        catch { }
        return null;
    }
}
