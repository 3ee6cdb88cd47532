using System.Diagnostics;
using System.Net;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Notifications;
using LanviTec.Server.Altyapi;
using LanviTec.Server.Guvenlik;
using LanviTec.Server.Uclar;
using Microsoft.AspNetCore.Authentication.Cookies;

// LanviTec.Server --veri DIR --port P --playout-pid PID [--yalniz-yerel]
// Ağa P portunda HTTPS, bu bilgisayara P-1 portunda HTTP ile hizmet verir.
var ayar = SunucuAyarlari.Oku(args);
AppLog.Initialize(ayar.SunucuGunlukKlasoru);
// Otomatik yedeğin bildirimleri (Notifier.Send) veri kökündeki ayarlarla gönderilir.
Notifier.Initialize(ayar.VeriKoku);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    // wwwroot çalıştırılabilir dosyanın yanından okunur; sunucu hangi klasörden başlatılırsa başlatılsın.
    ContentRootPath = AppContext.BaseDirectory,
});
builder.WebHost.ConfigureKestrel(k =>
{
    var sertifika = Sertifika.YukleYaDaUret(ayar);
    if (ayar.YalnizYerel) k.Listen(IPAddress.Loopback, ayar.Port, l => l.UseHttps(sertifika));
    else k.ListenAnyIP(ayar.Port, l => l.UseHttps(sertifika));
    k.Listen(IPAddress.Loopback, ayar.YerelHttpPort);
});

var s = builder.Services;
s.AddSingleton(ayar);
s.AddSingleton<KullaniciDeposu>();
s.AddSingleton<IslemKaydi>();
s.AddSingleton<GirisKilidi>(_ => new GirisKilidi());
s.AddSingleton<MasaustuOturumu>();
s.AddSingleton<PlayoutKanali>();
s.AddSingleton<YayinDurumOnbellegi>();
s.AddSingleton<CanliYayinAktarici>();
s.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(o =>
{
    o.Cookie.Name = "lanvitec.oturum";
    o.Cookie.HttpOnly = true;
    o.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
    o.Events.OnValidatePrincipal = OturumYardimcilari.OturumuDogrula;
    // API istemcileri yönlendirme değil durum kodu alır.
    o.Events.OnRedirectToLogin = c => { c.Response.StatusCode = 401; return Task.CompletedTask; };
    o.Events.OnRedirectToAccessDenied = c => { c.Response.StatusCode = 403; return Task.CompletedTask; };
});
UcKayitlari.ServisleriEkle(s);

var app = builder.Build();
// Masaüstü anahtarı başlarken yazılır: pencereler onu dosyadan okuyup sunucuya verir.
app.Services.GetRequiredService<MasaustuOturumu>();
app.Use(async (c, next) =>
{
    // Durum değiştiren istekler yalnızca aynı kökenden (ya da Origin'siz istemcilerden) kabul edilir.
    var yontem = c.Request.Method;
    bool guvenli = HttpMethods.IsGet(yontem) || HttpMethods.IsHead(yontem) || HttpMethods.IsOptions(yontem);
    if (HttpMethods.IsConnect(yontem) ? !WebSocketKapisi.AyniSitedenHttp2WebSocket(c)
        : !guvenli && !WebSocketKapisi.AyniKoken(c.Request.Headers.Origin, c.Request.Host.Value ?? "", true))
    {
        await OturumYardimcilari.Hata("İstek başka bir siteden geldi.", 403).ExecuteAsync(c);
        return;
    }
    c.Response.Headers.ContentSecurityPolicy = "default-src 'self' data: blob:; style-src 'self' 'unsafe-inline'; connect-src 'self'"
        + WebSocketKapisi.CspKaynagi(c.Request.IsHttps, c.Request.Host.Value);
    await next();
});
app.UseWebSockets();
app.UseDefaultFiles();
app.UseStaticFiles();
app.UseAuthentication();
UcKayitlari.Esle(app);

if (ayar.PlayoutPid is int pid)
{
    // Sunucuyu başlatan playout kapanınca sunucu da kapanır.
    _ = Task.Run(async () =>
    {
        try { await Process.GetProcessById(pid).WaitForExitAsync(); }
        catch (ArgumentException) { }
        AppLog.Info($"Playout süreci ({pid}) kapandı; web sunucusu duruyor.");
        app.Lifetime.StopApplication();
    });
}

AppLog.Info($"Web sunucusu başlıyor: https://*:{ayar.Port}, http://127.0.0.1:{ayar.YerelHttpPort}, veri {ayar.VeriKoku}");
app.Run();
