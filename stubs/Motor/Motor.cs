// Stand-in for the playout engine (SelvabexEngine, a CasparCG-style renderer) that EngineServerService starts,
// which is not rebuilt. It renders nothing: it listens for AMCP on 127.0.0.1 and answers the commands that
// EngineClient and the playout send, so that the program runs. KILL ends it, as it ends the engine.
// Run: LanviTec.Stubs.Motor [--port P] [--video-mode M]   (P: else SELVABEX_AMCP_PORT, else 5250)
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LanviTec.Stubs;

public static class Motor
{
    static readonly HashSet<string> Komutlar = ["LOAD", "LOADBG", "PLAY", "PAUSE", "RESUME", "STOP", "CLEAR", "CALL", "SWAP", "ADD", "REMOVE", "MIXER", "CG", "LOCK"];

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
        var p = komut.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var ad = p.Length > 0 ? p[0].ToUpperInvariant() : "";
        // Frame rate as the engine reports it: 1080i5000 gives 5000/100.
        var hiz = new string(mod.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
        return ad switch
        {
            "VERSION" => "201 VERSION OK\r\n2.3.0 yerine-gecen\r\n",
            "INFO" when p.Length == 1 => $"200 INFO OK\r\n1 {mod} PLAYING\r\n\r\n",
            "INFO" when p[1].Contains('-') => $"201 INFO OK\r\n<layer><layer_{p[1].Split('-')[1]}><foreground><producer>empty</producer></foreground></layer_{p[1].Split('-')[1]}></layer>\r\n",
            "INFO" => $"201 INFO OK\r\n<channel><format>{mod}</format><framerate>{hiz}</framerate><framerate>100</framerate><stage></stage></channel>\r\n",
            "CLS" or "TLS" => $"200 {ad} OK\r\n\r\n",
            "KILL" => "202 KILL OK\r\n",
            _ when Komutlar.Contains(ad) => $"202 {ad} OK\r\n",
            _ => "400 ERROR\r\n",
        };
    }
}
