// Stand-in for the playout engine (SelvabexEngine, a CasparCG-style renderer) that EngineServerService starts,
// which is not rebuilt. It renders nothing: it listens for AMCP on 127.0.0.1 and answers the commands that
// EngineClient and the playout send, so that the program runs. KILL ends it, as it ends the engine.
// It keeps what LOAD/LOADBG/PLAY put on each channel-layer (PAUSE/RESUME its pause, STOP/CLEAR take it away)
// and the consumers ADD put on each channel (REMOVE takes them away), and INFO c-l / INFO c report them; as it
// draws nothing, no producer has a time and every consumer's frame count stays 0.
// Run: LanviTec.Stubs.Motor [--port P] [--video-mode M]   (P: else SELVABEX_AMCP_PORT, else 5250)
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace LanviTec.Stubs;

public static class Motor
{
    static readonly HashSet<string> Komutlar = ["LOAD", "LOADBG", "PLAY", "PAUSE", "RESUME", "STOP", "CLEAR", "CALL", "SWAP", "ADD", "REMOVE", "MIXER", "CG", "LOCK"];
    sealed class Katman { public string[]? On, Arka; public bool Duraklatildi; }
    // Keyed "channel-layer" and "channel-index"; a consumer keeps the ADD parameters.
    static readonly Dictionary<string, Katman> Katmanlar = [];
    static readonly Dictionary<string, string[]> Cikislar = [];

    public static void Main(string[] args)
    {
        string? Arg(string ad) { var i = Array.IndexOf(args, ad); return i >= 0 && i + 1 < args.Length ? args[i + 1] : null; }
        int port = int.Parse(Arg("--port") ?? Environment.GetEnvironmentVariable("SELVABEX_AMCP_PORT") ?? "5250");
        var mod = Arg("--video-mode") ?? "1080i5000";
        var dinleyici = new TcpListener(IPAddress.Loopback, port);
        dinleyici.Start();
        Console.WriteLine($"Yayın motoru (yerine geçen, çizmez): AMCP 127.0.0.1:{port}, {mod}");
        while (true)
        {
            var istemci = dinleyici.AcceptTcpClient();
            _ = Task.Run(() => Konus(istemci, mod));
        }
    }

    static async Task Konus(TcpClient istemci, string mod)
    {
        using var _ = istemci;
        var akim = istemci.GetStream();
        using var okuyucu = new StreamReader(akim, Encoding.UTF8);
        string? satir;
        while ((satir = await okuyucu.ReadLineAsync()) != null)
        {
            Console.WriteLine("<< " + satir);
            var yanit = Yanit(satir.Trim(), mod);
            await akim.WriteAsync(Encoding.UTF8.GetBytes(yanit));
            if (satir.Trim().Equals("KILL", StringComparison.OrdinalIgnoreCase)) Environment.Exit(0);
        }
    }

    public static string Yanit(string komut, string mod)
    {
        // Words, a quoted one ("C:/a b.mp4", with \" and \\ escaped) as one word without its quotes.
        var p = Regex.Matches(komut, @"""((?:\\.|[^""\\])*)""|\S+").Select(m => m.Groups[1].Success ? Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1") : m.Value).ToArray();
        var ad = p.Length > 0 ? p[0].ToUpperInvariant() : "";
        // Frame rate as the engine reports it: 1080i5000 gives 5000/100.
        var hiz = new string(mod.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
        var katmanli = p.Length > 1 && p[1].Contains('-');
        var yer = katmanli ? p[1] : p.Length > 1 ? p[1] + "-0" : "";
        var u = p.Skip(2).ToArray();
        lock (Katmanlar)
        {
            var k = ad is "LOAD" or "LOADBG" or "PLAY" or "PAUSE" or "RESUME" or "STOP" && p.Length > 1 ? Katmanlar.GetValueOrDefault(yer) ?? (Katmanlar[yer] = new()) : null;
            switch (ad)
            {
                case "LOADBG" when k != null && u.Length > 0: k.Arka = u; break;
                // PLAY of a clip, or of what LOADBG put in the background, brings it to the foreground; LOAD does too, paused.
                case "LOAD" or "PLAY" when k != null:
                    if (u.Length > 0) k.Arka = u;
                    if (k.Arka != null) (k.On, k.Arka) = (k.Arka, null);
                    k.Duraklatildi = ad == "LOAD";
                    break;
                case "PAUSE" or "RESUME" when k != null: k.Duraklatildi = ad == "PAUSE"; break;
                case "STOP" when k != null: (k.On, k.Duraklatildi) = (null, false); break;
                case "CLEAR" when p.Length > 1:
                    foreach (var s in Katmanlar.Keys.Where(s => katmanli ? s == p[1] : s.StartsWith(p[1] + "-")).ToList()) Katmanlar.Remove(s);
                    break;
                // Without an index a consumer takes the first free one from 1.
                case "ADD" when p.Length > 1 && u.Length > 0:
                    Cikislar[katmanli ? p[1] : p[1] + "-" + Enumerable.Range(1, Cikislar.Count + 1).First(i => !Cikislar.ContainsKey(p[1] + "-" + i))] = u;
                    break;
                // REMOVE c-i takes the consumer at that index; REMOVE c TYPE [ARG] the channel's consumers whose ADD began so.
                case "REMOVE" when p.Length > 1:
                    foreach (var s in Cikislar.Where(c => katmanli ? c.Key == p[1] : u.Length > 0 && c.Key.StartsWith(p[1] + "-") && c.Value.Take(Math.Min(u.Length, 2)).SequenceEqual(u.Take(2), StringComparer.OrdinalIgnoreCase)).Select(c => c.Key).ToList()) Cikislar.Remove(s);
                    break;
            }
            return ad switch
            {
                "VERSION" => "201 VERSION OK\r\n2.3.0 yerine-gecen\r\n",
                "INFO" when p.Length == 1 => $"200 INFO OK\r\n1 {mod} PLAYING\r\n\r\n",
                "INFO" when katmanli => $"201 INFO OK\r\n<layer>{KatmanXml(p[1])}</layer>\r\n",
                "INFO" => $"201 INFO OK\r\n<channel><format>{mod}</format><framerate>{hiz}</framerate><framerate>100</framerate>" +
                          $"<output><port>{string.Concat(Cikislar.Keys.Where(s => s.StartsWith(p[1] + "-")).Select(s => $"<port_{s.Split('-')[1]}><frame>0</frame></port_{s.Split('-')[1]}>"))}</port></output>" +
                          $"<stage><layer>{string.Concat(Katmanlar.Keys.Where(s => s.StartsWith(p[1] + "-")).Select(KatmanXml))}</layer></stage></channel>\r\n",
                "CLS" or "TLS" => $"200 {ad} OK\r\n\r\n",
                "KILL" => "202 KILL OK\r\n",
                _ when Komutlar.Contains(ad) => $"202 {ad} OK\r\n",
                _ => "400 ERROR\r\n",
            };
        }
    }

    // A layer as INFO gives it: its background and foreground producer (as sent, and the clip as path) or empty.
    static string KatmanXml(string yer)
    {
        var k = Katmanlar.GetValueOrDefault(yer);
        var l = yer.Split('-')[1];
        static string Uretici(string[]? u) => u == null ? "<producer>empty</producer>" : $"<producer>{SecurityElement.Escape(string.Join(' ', u))}</producer><path>{SecurityElement.Escape(u[0])}</path>";
        // Background first: a reader of the foreground may read on to the layer's end.
        return $"<layer_{l}><background>{Uretici(k?.Arka)}</background><foreground>{Uretici(k?.On)}<paused>{(k?.Duraklatildi == true ? "true" : "false")}</paused></foreground></layer_{l}>";
    }
}
