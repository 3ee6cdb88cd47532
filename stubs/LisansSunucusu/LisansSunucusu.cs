// Stand-in for the Selvabex licence server that Lisans.Adres names, which can't be had. It takes the
// licence engine's POST requests and refuses every one: activation, refresh, release and trial alike.
// It holds no private key, so its replies carry no signature and the engine changes nothing on them.
// Run: LanviTec.Stubs.LisansSunucusu [--port P]   (listens on http://127.0.0.1:P/, default 8790)
using System.Net;
using System.Text;
using System.Text.Json;

namespace LanviTec.Stubs;

public static class LisansSunucusu
{
    public static void Main(string[] args)
    {
        var i = Array.IndexOf(args, "--port");
        using var dinleyici = Baslat(i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : 8790);
        Console.WriteLine("Lisans sunucusu (yerine geçen, her isteği reddeder): " + dinleyici.Prefixes.First());
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>127.0.0.1:port üzerinde dinlemeye başlar; kapatmak için Dispose.</summary>
    public static HttpListener Baslat(int port)
    {
        var dinleyici = new HttpListener();
        dinleyici.Prefixes.Add($"http://127.0.0.1:{port}/");
        dinleyici.Start();
        _ = Task.Run(async () =>
        {
            while (dinleyici.IsListening)
            {
                HttpListenerContext b;
                try { b = await dinleyici.GetContextAsync(); } catch { return; }
                var veri = JsonSerializer.SerializeToUtf8Bytes(new { durum = "gecersiz", mesaj = "Lisans sunucusu yok: bu yerine geçen her isteği reddeder." });
                var yanit = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { veri = Convert.ToBase64String(veri), imza = "" }));
                b.Response.StatusCode = 403;
                b.Response.ContentType = "application/json";
                await b.Response.OutputStream.WriteAsync(yanit);
                b.Response.Close();
            }
        });
        return dinleyici;
    }
}
