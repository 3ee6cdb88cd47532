using System.Net.Http.Json;

namespace LanviTec.App.Core.Playout;

/// <summary>SelvabexKonusma bakımları (C# karşılığı).</summary>
public static class SpeechText
{
    /// <summary>Altyazı satırı kırpma: uzun metnin SONU.</summary>
    public static string Tail(string text, int max = 110)
    {
        text = text.Trim();
        if (text.Length <= max) return text;
        // Searching starts where the last max characters begin, so the cut lands after the first
        // space there and no word is split. For example, with 150 characters and max 110 the
        // search starts at index 40. If there is no space in that range, the last max characters
        // are kept as they are.
        int sp = text.IndexOf(' ', text.Length - max);
        return "… " + (sp > 0 ? text[(sp + 1)..] : text[^max..]);
    }

    /// <summary>
    /// A draft counts only if it has at least two words that contain a letter. Null,
    /// punctuation-only or one-word drafts return false.
    /// </summary>
    public static bool IsRealDraft(SpeechLine? d) =>
        d is not null && d.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Count(w => w.Any(char.IsLetter)) >= 2;
}

/// <summary>Seslendirilebilir bir dublaj sesi: servisin AD'ıyla birebir eşleşen id + insan okunur
/// ad + cinsiyet. Liste servisten gelir; burası yalnızca servis henüz cevap vermediyse gösterilen,
/// derleme zamanından bilinen Türkçe ses setinin son-çare varsayılanı.</summary>
public sealed record DubVoice(string Id, string Name, string Gender)
{
    public static readonly DubVoice[] Defaults =
    [
        new DubVoice("erkek-1", "Kemal — tok, sakin haber spikeri", "erkek"),
        new DubVoice("erkek-2", "Emre — genç, net, enerjik", "erkek"),
        new DubVoice("erkek-3", "Hasan — yaşlı, sıcak, ağır", "erkek"),
        new DubVoice("erkek-4", "Burak — samimi, sohbet", "erkek"),
        new DubVoice("erkek-5", "Selim — kalın, belgesel anlatıcısı", "erkek"),
        new DubVoice("kadin-1", "Ayşe — profesyonel haber spikeri", "kadin"),
        new DubVoice("kadin-2", "Zeynep — genç, yumuşak", "kadin"),
        new DubVoice("kadin-3", "Elif — sıcak, samimi", "kadin"),
        new DubVoice("kadin-4", "Meryem — yaşlı, sakin", "kadin"),
        new DubVoice("kadin-5", "Selin — genç, canlı", "kadin"),
    ];
}

/// <summary>PlayoutStudio → SelvabexKonusma servisi istemcisi. Servis ayrı başlar, oturumlar onun
/// üzerinde yaşar.</summary>
public sealed class SpeechClient : IDisposable
{
    public int Port { get; }
    private readonly HttpClient _http;

    public SpeechClient(int port = 8790)
    {
        Port = port;
        // The long timeout gives slow calls such as synthesis time to answer before HttpClient
        // aborts them.
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(200) };
    }

    /// <summary>Servis exe yolu: önce SELVABEX_KONUSMA_EXE ortam değişkeni, sonra Studio'nun yanındaki
    /// klasörler, sonra sabit kurulum yolları; en son geliştirme derleme yolları denenir.</summary>
    public static string? FindServiceExe()
    {
        var baseDir = AppContext.BaseDirectory;
        var env = Environment.GetEnvironmentVariable("SELVABEX_KONUSMA_EXE");
        // The environment variable is used only if it points to an existing file. Otherwise the
        // fixed locations below are tried in order.
        if (!string.IsNullOrEmpty(env) && File.Exists(env)) return env;

        foreach (var p in (string?[])[
            Path.Combine(baseDir, "konusma", "SelvabexKonusma.exe"),
            Path.GetFullPath(Path.Combine(baseDir, "..", "konusma", "SelvabexKonusma.exe")),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "selvabex", "konusma", "SelvabexKonusma.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "selvabex", "konusma", "SelvabexKonusma.exe"),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "SelvabexKonusma", "bin", "Release", "net8.0", "SelvabexKonusma.exe")),
            // Studio src/…/bin/Release/net8.0/ altındayken
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..", "src", "SelvabexKonusma", "bin", "Release", "net8.0", "SelvabexKonusma.exe")),
            // Depo kökü C:\LanviTec.CG → C:\LanviTec.CG\app\src\… (sabit geliştirme yolu)
            @"C:\LanviTec.CG\app\src\SelvabexKonusma\bin\Release\net8.0\SelvabexKonusma.exe",
        ])
            if (p is not null && File.Exists(p)) return p;
        return null;
    }

    /// <summary>Servis sağlık kontrolü; erişilemezse false.</summary>
    public async Task<bool> HealthyAsync(CancellationToken ct = default)
    {
        try { using var r = await _http.GetAsync("saglik", ct); return r.IsSuccessStatusCode; }
        catch { return false; }
    }

    /// <summary>Servisi başlat (zaten sağlıklıysa dokunma). Başlayamazsa nedenini döndür.</summary>
    public async Task<string?> EnsureRunningAsync(CancellationToken ct = default)
    {
        // If the service already answers, no second process is started on the same port.
        if (await HealthyAsync(ct)) return null;
        var exe = FindServiceExe();
        if (exe is null) return "Konuşma servisi (SelvabexKonusma.exe) bulunamadı.";
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, $"--port {Port}")
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe)! });
        // Polls health 60 times, 500 ms apart, so the service gets about 30 seconds to come up.
        // Cancelling the token throws from Task.Delay instead of returning a message.
        for (int i = 0; i < 60; i++) { await Task.Delay(500, ct); if (await HealthyAsync(ct)) return null; }
        return "Konuşma servisi başlamadı (modeller yüklü mü?).";
    }

    /// <summary>Oturum başlat: ses portu, dil, çeviri dilleri ve altyazı dili servise gönderilir.</summary>
    public async Task StartSessionAsync(string session, int audioPort, string lang,
        IEnumerable<string> translations, string? captionLang = null, CancellationToken ct = default)
    {
        using var r = await _http.PostAsJsonAsync("basla", new
        {
            oturum = session, sesPort = audioPort, dil = lang,
            ceviriler = translations.Distinct().ToArray(),
            altyaziDili = captionLang ?? lang,
        }, ct);
        r.EnsureSuccessStatusCode();
    }

    public async Task StopSessionAsync(string session)
    {
        // Takes no cancellation token and swallows every error, so stopping an unknown or already
        // gone session never throws.
        try { using var r = await _http.PostAsJsonAsync("dur", new { oturum = session }); } catch { }
    }

    public async Task<SpeechPoll> PollAsync(string session, long since, CancellationToken ct = default)
    {
        var j = await _http.GetFromJsonAsync<System.Text.Json.Nodes.JsonObject>(
            $"altyazi?oturum={Uri.EscapeDataString(session)}&son={since}", ct);
        var lines = new List<SpeechLine>();
        var arr = j?["satirlar"]?.AsArray() ?? new System.Text.Json.Nodes.JsonArray();
        foreach (var v in arr)
            if (v is not null) lines.Add(ParseLine(v, "id"));
        var taslak = j?["taslak"] as System.Text.Json.Nodes.JsonObject;
        var draft = taslak is null ? null : ParseLine(taslak, "no");
        // If the response has no "son", the caller's own cursor is returned so the next poll does
        // not start over. A missing "sessizMs" becomes -1, meaning unknown.
        return new SpeechPoll(j?["son"]?.GetValue<long>() ?? since,
            lines, draft, j?["sessizMs"]?.GetValue<long>() ?? -1);
    }

    /// <summary>Servisin şu an seslendirebildiği dublaj sesleri.
    /// Servis kapalıysa veya sorgulanamadıysa boş liste — çağırıcı varsayılana düşebilir.</summary>
    public async Task<List<DubVoice>> VoicesAsync(CancellationToken ct = default)
    {
        try
        {
            var arr = await _http.GetFromJsonAsync<System.Text.Json.Nodes.JsonArray>("sesler", ct);
            // A voice without "id" throws here. The catch below turns that into an empty list,
            // like an unreachable service.
            return arr?.Select(x => new DubVoice(x!["id"]!.GetValue<string>(),
                x["ad"]?.GetValue<string>() ?? "", x["cinsiyet"]?.GetValue<string>() ?? "")).ToList() ?? new();
        }
        catch { return new(); }
    }

    /// <summary>Dublaj ses modelini arka planda ısıt. Servis erişilemezse no-op (hata yutulur).</summary>
    public async Task WarmUpDubAsync()
    {
        try { using var r = await _http.PostAsync("sesler/hazirla", content: null); } catch { }
    }

    /// <summary>→ (wav path, süre sn). Servis hatasında InvalidOperationException.</summary>
    public async Task<(string wav, double sure)?> SynthesizeAsync(string text, string lang, string? voice, CancellationToken ct = default)
    {
        using var r = await _http.PostAsJsonAsync("seslendir", new { metin = text, dil = lang, ses = voice }, ct);
        // The body is read before the status check so a failed call can report the service's
        // "hata" message. Otherwise the message falls back to the HTTP code.
        System.Text.Json.Nodes.JsonObject? j = null;
        try { j = await r.Content.ReadFromJsonAsync<System.Text.Json.Nodes.JsonObject>(ct); }
        catch (System.Text.Json.JsonException) when (!r.IsSuccessStatusCode) { }
        if (!r.IsSuccessStatusCode)
            throw new InvalidOperationException(j?["hata"]?.GetValue<string>() ?? "HTTP " + (int)r.StatusCode);
        var wav = j?["wav"]?.GetValue<string>();
        // Returns null, not an exception, when the service succeeds but sends no wav path. A
        // missing duration becomes 0.
        return wav is null ? null : (wav, j?["sure"]?.GetValue<double>() ?? 0);
    }

    /// <summary>Servisten gelen altyazı satırı ({no|id, metin, ceviri}) → SpeechLine.</summary>
    internal static SpeechLine ParseLine(System.Text.Json.Nodes.JsonNode s, string idAdi)
    {
        var translations = new Dictionary<string, string>();
        if (s["ceviri"] is System.Text.Json.Nodes.JsonObject o)
            foreach (var kv in o) translations[kv.Key] = kv.Value?.GetValue<string>() ?? "";
        // A missing id becomes 0 and missing text becomes an empty string, so parsing does not
        // fail on partial objects.
        return new SpeechLine(s[idAdi]?.GetValue<long>() ?? 0, s["metin"]?.GetValue<string>() ?? "", translations);
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>Oturumun poll çıktısı: yeni kalıcı satırlar, son taslak, seslendiricinin
/// sessizlik süresi (-1 = bilinmiyor).</summary>
public sealed record SpeechPoll(long Last, List<SpeechLine> Lines, SpeechLine? Draft, long SilenceMs);
