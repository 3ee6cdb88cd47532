/*
 * A loopback HTTP server for tests. The constructor starts an HttpListener on a free port. A
 * background loop reads each request body, records the raw path, the token header and the body,
 * and answers with the status and JSON that the supplied function gives for the path.
 */
using System.Net;
using System.Net.Sockets;

namespace LanviTec.Tests;

/// <summary>127.0.0.1'de dinleyen küçük HTTP sunucusu: her isteği kaydeder, yanıtı verilen işlevden alır.</summary>
sealed class YerelHttp : IDisposable
{
    readonly HttpListener _dinleyici = new();
    public int Port { get; } = BosPort();
    public string Adres => $"http://127.0.0.1:{Port}/";
    /// <summary>
    /// The background loop adds entries under lock(Istekler), so readers should lock the same list.
    /// </summary>
    public List<(string Yol, string? Jeton, string Govde)> Istekler { get; } = [];

    /// <summary>yanit isteğin yolunu (sorgusuyla) alır, durum kodunu ve gövdeyi verir.</summary>
    public YerelHttp(Func<string, (int Durum, string Json)> yanit)
    {
        _dinleyici.Prefixes.Add(Adres);
        _dinleyici.Start();
        _ = Task.Run(async () =>
        {
            while (_dinleyici.IsListening)
            {
                var c = await _dinleyici.GetContextAsync();
                var govde = await new StreamReader(c.Request.InputStream).ReadToEndAsync();
                // RawUrl keeps the query string, and the same value is passed to yanit.
                lock (Istekler) Istekler.Add((c.Request.RawUrl!, c.Request.Headers["X-SELVABEX-TOKEN"], govde));
                var (durum, json) = yanit(c.Request.RawUrl!);
                c.Response.StatusCode = durum;
                c.Response.ContentType = "application/json";
                var b = System.Text.Encoding.UTF8.GetBytes(json);
                await c.Response.OutputStream.WriteAsync(b);
                c.Response.Close();
            }
        });
    }

    /// <summary>127.0.0.1'de şu an kimsenin dinlemediği bir port.</summary>
    public static int BosPort()
    {
        // Port 0 lets the OS choose a free port; it is read back and released at once.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>
    /// Closing the listener clears IsListening, which ends the background loop.
    /// </summary>
    public void Dispose() => _dinleyici.Close();
}
