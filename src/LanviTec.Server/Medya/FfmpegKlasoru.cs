namespace LanviTec.Server.Medya;

/// <summary>
/// ffmpeg/ffprobe arayan tek yer. Arama yolları uygulama klasöründen türetiliyor —
/// derlenmiş exe'ler bin\&lt;RID&gt;\&lt;hedef&gt;\ altında geldiği için üst dizinlerde de aranıyor.
/// Windows dışında PATH'teki klasörlere de bakılır (ör. Debian'ın /usr/bin/ffmpeg'i).
/// </summary>
public static class FfmpegKlasoru
{
    /// <summary>Klasördeki aracın yolu; Windows'ta .exe uzantılı.</summary>
    public static string Arac(string klasor, string ad) => Path.Combine(klasor, OperatingSystem.IsWindows() ? ad + ".exe" : ad);

    public static string? Bul()
    {
        var adaylar = new List<string>();
        // An environment override is tried before any path derived from the app folder.
        var elle = Environment.GetEnvironmentVariable("SELVABEX_FFMPEG_KLASORU");
        if (!string.IsNullOrWhiteSpace(elle))
        {
            adaylar.Add(elle);
        }
        var baz = AppContext.BaseDirectory;
        adaylar.Add(Path.Combine(baz, "..", "runtime", "ffmpeg"));
        adaylar.Add(Path.Combine(baz, "runtime", "ffmpeg"));
        // derlenmiş exe bin\... ALTINDA — üst dizinlerde de bak
        var ust = new DirectoryInfo(baz);
        // Walks at most 8 levels up, stopping early at the filesystem root.
        for (var i = 0; i < 8 && ust is not null; i++, ust = ust.Parent)
        {
            adaylar.Add(Path.Combine(ust.FullName, "src", "LanviTec.App", "runtime", "ffmpeg"));
        }
        if (!OperatingSystem.IsWindows())
            adaylar.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        foreach (var aday in adaylar)
        {
            try
            {
                var tam = Path.GetFullPath(aday);
                // A folder only counts if both ffmpeg and ffprobe are in it.
                if (File.Exists(Arac(tam, "ffmpeg")) && File.Exists(Arac(tam, "ffprobe")))
                {
                    return tam;
                }
            }
            catch { }
        }
        // Null when no candidate holds both tools.
        return null;
    }
}
