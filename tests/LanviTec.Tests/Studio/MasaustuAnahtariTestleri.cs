using System.Net.Http.Json;
using System.Text.Json;

namespace LanviTec.Tests.Studio;

public class MasaustuAnahtariTestleri
{
    [Fact]
    public async Task Sunucu_baslarken_anahtari_yazar_ve_pencere_onunla_sifresiz_girer()
    {
        using var sunucu = new SunucuSureci();
        using var http = sunucu.Istemci();
        // AnaPencere reads the key from this file within about two seconds of the server answering.
        var dosya = Path.Combine(sunucu.VeriKoku, "data", "web", "masaustu-anahtari.txt");
        for (var i = 0; i < 10 && !File.Exists(dosya); i++) await Task.Delay(200);
        var anahtar = File.ReadAllText(dosya).Trim();
        // The key alone logs in, with no user name or password, and the session must then be
        // flagged as a desktop session.
        var giris = await http.PostAsJsonAsync("/api/giris/masaustu", new { anahtar });
        Assert.True(giris.IsSuccessStatusCode);
        var oturum = await http.GetFromJsonAsync<JsonElement>("/api/oturum");
        Assert.True(oturum.GetProperty("masaustuOturumu").GetBoolean());
    }
}
