using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;

namespace LanviTec.Tests;

/// <summary>
/// Starts LanviTec.Server from its build output as the playout and the Studio do
/// (--veri DIR --port P --yalniz-yerel) on a fresh data root, and talks to it on P-1.
/// </summary>
public sealed class SunucuSureci : IDisposable
{
    readonly GeciciKlasor _veri = new();
    public string VeriKoku => _veri.Yol;
    public int Port { get; }
    public int YerelPort => Port - 1;
    readonly Process _surec;

    public SunucuSureci()
    {
        Port = BosPortCifti();
        var dll = Path.Combine(AppContext.BaseDirectory, "LanviTec.Server.dll");
        var bilgi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { dll, "--veri", VeriKoku, "--port", Port.ToString(), "--yalniz-yerel" })
            bilgi.ArgumentList.Add(a);
        _surec = Process.Start(bilgi)!;
        _surec.OutputDataReceived += (_, _) => { };
        _surec.ErrorDataReceived += (_, _) => { };
        _surec.BeginOutputReadLine();
        _surec.BeginErrorReadLine();
        using var http = new HttpClient();
        var son = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < son)
        {
            if (_surec.HasExited) throw new InvalidOperationException("Sunucu kapandı: " + _surec.ExitCode);
            try
            {
                if (http.GetAsync($"http://127.0.0.1:{YerelPort}/api/oturum").Result.IsSuccessStatusCode) return;
            }
            catch (AggregateException) { }
            Thread.Sleep(200);
        }
        throw new TimeoutException("Sunucu yanıt vermedi.");
    }

    /// <summary>Kendi çerez kabı (ya da verilen kap) olan, yerel porta giden bir istemci.</summary>
    public HttpClient Istemci(CookieContainer? cerez = null) => new(new HttpClientHandler { CookieContainer = cerez ?? new CookieContainer() })
    {
        BaseAddress = new Uri($"http://127.0.0.1:{YerelPort}"),
    };

    /// <summary>İlk kurulumu http ile yapar (şifre Guclu12345); http yönetici oturumunda kalır.</summary>
    public async Task IlkKurulum(HttpClient http, string kullaniciAdi = "Admin")
    {
        var r = await http.PostAsJsonAsync("/api/kurulum", new { kullaniciAdi, adSoyad = "Ali Veli", sifre = "Guclu12345" });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
    }

    /// <summary>İlk kurulumu yapar; dönen istemci yönetici oturumundadır.</summary>
    public async Task<HttpClient> Yonetici()
    {
        var http = Istemci();
        await IlkKurulum(http);
        return http;
    }

    /// <summary>Verilen hesapla giriş yapmış yeni bir istemci.</summary>
    public async Task<HttpClient> Giris(string ad, string sifre)
    {
        var http = Istemci();
        var r = await http.PostAsJsonAsync("/api/giris", new { kullaniciAdi = ad, sifre });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        return http;
    }

    static int BosPortCifti()
    {
        for (int deneme = 0; ; deneme++)
        {
            int p = YerelHttp.BosPort() + 1;
            try
            {
                var a = new TcpListener(IPAddress.Loopback, p); a.Start(); a.Stop();
                var b = new TcpListener(IPAddress.Loopback, p - 1); b.Start(); b.Stop();
                return p;
            }
            catch (SocketException) when (deneme < 20) { }
        }
    }

    public void Dispose()
    {
        try { _surec.Kill(true); _surec.WaitForExit(5000); } catch { }
        _veri.Dispose();
    }
}
