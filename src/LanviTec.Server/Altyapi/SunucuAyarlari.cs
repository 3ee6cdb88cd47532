/*
 * Holds the server's settings, read from environment variables and then overridden by command-line
 * arguments. The folder properties build paths under the data root and create the directory on
 * every read, so callers can write into them straight away. File paths such as the user and
 * certificate files are not created themselves, but reading them creates their parent folder
 * through WebKlasoru.
 */
using LanviTec.App.Core.Remote;
using LanviTec.App.Helpers;

namespace LanviTec.Server.Altyapi;

public sealed class SunucuAyarlari
{
    /// <summary>Veri kökü.</summary>
    public string VeriKoku { get; init; } = "";

    public int Port { get; init; } = VarsayilanPort;

    /// <summary>Yerel HTTP portu, ana portun bir altıdır.</summary>
    public int YerelHttpPort => Port - 1;

    public const int VarsayilanPort = 8750;

    /// <summary>Playout sürecinin kimliği, verildiyse.</summary>
    public int? PlayoutPid { get; init; }

    /// <summary>Yalnız yerel bağlantılar kabul edilir.</summary>
    public bool YalnizYerel { get; init; }

    /// <summary>
    /// Derived from the data root by ControlProtocol.PipeNameFor; PlayoutKanali connects to this
    /// name.
    /// </summary>
    public string KanalAdi => ControlProtocol.PipeNameFor(VeriKoku);

    /// <summary>
    /// Each read calls Directory.CreateDirectory, which also creates any missing parent folders.
    /// </summary>
    public string DataKlasoru => Klasor(Path.Combine(VeriKoku, "data"));
    public string WebKlasoru => Klasor(Path.Combine(DataKlasoru, "web"));
    public string KullaniciDosyasi => Path.Combine(WebKlasoru, "kullanicilar.json");
    public string SertifikaDosyasi => Path.Combine(WebKlasoru, "sertifika.pfx");
    public string IslemKaydiKlasoru => Klasor(Path.Combine(DataKlasoru, "logs", "web"));
    public string SunucuGunlukKlasoru => Klasor(Path.Combine(DataKlasoru, "logs", "web-sunucu"));
    public string LogKlasoru => Klasor(Path.Combine(DataKlasoru, "logs"));
    public string ListeKlasoru => Klasor(Path.Combine(DataKlasoru, "playlists"));
    public string KucukResimKlasoru => Klasor(Path.Combine(DataKlasoru, "thumbnails"));
    public string KjStudioKlasoru => Klasor(Path.Combine(DataKlasoru, "kj-studio"));
    public string KjSablonKlasoru => Klasor(Path.Combine(KjStudioKlasoru, "sablonlar"));
    public string KjVarlikKlasoru => Klasor(Path.Combine(KjStudioKlasoru, "varliklar"));
    public string KjListeKlasoru => Klasor(Path.Combine(KjStudioKlasoru, "listeler"));

    /// <summary>
    /// SelvabexEngine is preferred; casparcg is used only when it alone exists. With neither
    /// present, SelvabexEngine is chosen.
    /// </summary>
    string EngineVeriKlasoru => AppPaths.EngineDataDirectoryUnder(VeriKoku);
    public string EngineSablonKlasoru => Klasor(Path.Combine(EngineVeriKlasoru, "template"));
    /// <summary>
    /// Always under SelvabexEngine, even when the engine folder resolves to casparcg.
    /// </summary>
    public string LutKlasoru => Klasor(Path.Combine(VeriKoku, "SelvabexEngine", "lut"));
    public string KjCikisKlasoru => Klasor(Path.Combine(EngineSablonKlasoru, "selvabex-kj"));

    /// <summary>
    /// CreateDirectory does nothing if the folder exists; it throws on an invalid path or missing
    /// permission.
    /// </summary>
    static string Klasor(string yol)
    {
        Directory.CreateDirectory(yol);
        return yol;
    }

    public static SunucuAyarlari Oku(string[] args)
    {
        string? veri = Ortam("SELVABEX_DATA_ROOT");
        // The environment port is used only if it parses and lies in 1 to 65535; otherwise 8750.
        int port = int.TryParse(Ortam("SELVABEX_WEB_PORT"), out int p) && p is > 0 and < 65536 ? p : VarsayilanPort;
        // Only the exact value "1", after trimming, enables local-only mode.
        bool yerel = Ortam("SELVABEX_WEB_LOCAL") == "1";
        int? playoutPid = null;
        // Arguments override the environment. A flag whose value is missing or not a number is
        // ignored and its next argument is read again as a flag; unknown arguments are ignored.
        // Example: "--port abc --yalniz-yerel" leaves the port unchanged, skips "abc" and sets
        // local-only.
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            string? sonraki = i + 1 < args.Length ? args[i + 1] : null;
            switch (arg)
            {
                case "--veri" when sonraki is not null: veri = sonraki; i++; break;
                case "--port" when sonraki is not null && int.TryParse(sonraki, out int pv): port = pv; i++; break;
                case "--yalniz-yerel": yerel = true; break;
                case "--playout-pid" when sonraki is not null && int.TryParse(sonraki, out int pid): playoutPid = pid; i++; break;
            }
        }
        // Without an environment value or --veri, the root is a LanviTec folder under the common
        // application data folder.
        veri ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanviTec");

        // GetFullPath resolves a relative root against the current directory.
        return new SunucuAyarlari
        {
            VeriKoku = Path.GetFullPath(veri),
            Port = port,
            YalnizYerel = yerel,
            PlayoutPid = playoutPid
        };
    }

    static string? Ortam(string ad)
    {
        string? d = Environment.GetEnvironmentVariable(ad);
        // Blank or whitespace-only values count as unset.
        return string.IsNullOrWhiteSpace(d) ? null : d.Trim();
    }
}
