using System.Net.Http.Json;
using System.Text.Json;

namespace LanviTec.Tests.Sunucu;

public class BaslangicTestleri
{
    [Fact]
    public async Task Sunucu_yerel_portta_oturum_durumunu_verir_ve_ilk_kurulum_ister()
    {
        using var sunucu = new SunucuSureci();
        using var http = sunucu.Istemci();
        // A fresh data root has no users, so there is no login and first setup is required.
        // Startup also writes the certificate and serves the page loading js/app.js.
        var oturum = await http.GetFromJsonAsync<JsonElement>("/api/oturum");
        Assert.False(oturum.GetProperty("girisYapildi").GetBoolean());
        Assert.True(oturum.GetProperty("ilkKurulumGerekli").GetBoolean());
        Assert.True(File.Exists(Path.Combine(sunucu.VeriKoku, "data", "web", "sertifika.pfx")));
        Assert.Contains("js/app.js", await http.GetStringAsync("/"));
    }
}
