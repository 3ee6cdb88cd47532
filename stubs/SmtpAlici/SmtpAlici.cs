// Stand-in for the SMTP server that the notification e-mails go to (Notifier, /api/bildirim/dene).
// It listens on 127.0.0.1, speaks plain SMTP without TLS or AUTH, and stores each received message
// as a .eml file (raw DATA) in a folder: SmtpAlici --port 2525 --klasor DIR
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LanviTec.Stubs;

public static class SmtpAlici
{
    public static async Task Main(string[] args)
    {
        int port = int.Parse(Deger(args, "--port") ?? "2525");
        var klasor = Deger(args, "--klasor") ?? Path.Combine(Path.GetTempPath(), "smtp-alici");
        var dinleyici = new TcpListener(IPAddress.Loopback, port);
        dinleyici.Start();
        Console.WriteLine($"SMTP 127.0.0.1:{port} -> {klasor}");
        await Dinle(dinleyici, klasor, CancellationToken.None);
    }

    static string? Deger(string[] args, string ad) => args.SkipWhile(a => a != ad).Skip(1).FirstOrDefault();

    /// <summary>Accepts connections until cancelled; each message becomes one file in <paramref name="klasor"/>.</summary>
    public static async Task Dinle(TcpListener dinleyici, string klasor, CancellationToken iptal)
    {
        Directory.CreateDirectory(klasor);
        while (!iptal.IsCancellationRequested)
        {
            var istemci = await dinleyici.AcceptTcpClientAsync(iptal);
            _ = Task.Run(() => Oturum(istemci, klasor));
        }
    }

    static async Task Oturum(TcpClient istemci, string klasor)
    {
        using var _ = istemci;
        var akis = istemci.GetStream();
        var okuyucu = new StreamReader(akis, Encoding.Latin1);
        var yazici = new StreamWriter(akis, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
        await yazici.WriteLineAsync("220 localhost SmtpAlici");
        while (await okuyucu.ReadLineAsync() is { } satir)
        {
            var komut = satir.Split(' ')[0].ToUpperInvariant();
            if (komut == "EHLO") await yazici.WriteLineAsync("250-localhost\r\n250 SIZE 10485760");
            else if (komut == "DATA")
            {
                await yazici.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                var ileti = new StringBuilder();
                while (await okuyucu.ReadLineAsync() is { } s && s != ".")
                    ileti.Append(s.StartsWith("..") ? s[1..] : s).Append("\r\n");
                var ad = $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.eml";
                await File.WriteAllTextAsync(Path.Combine(klasor, ad), ileti.ToString(), Encoding.Latin1);
                await yazici.WriteLineAsync("250 OK " + ad);
            }
            else if (komut == "QUIT") { await yazici.WriteLineAsync("221 Bye"); return; }
            else await yazici.WriteLineAsync("250 OK");
        }
    }
}
