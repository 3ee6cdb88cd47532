using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviTec.Server.Altyapi;

namespace LanviTec.Server.Kj;

/// <summary>
/// Şablonu, motorun yayın modunda çalışan halinin gömülü olduğu tek dosyalık
/// HTML'e çevirir. Kullanılan medya varlıkları ve fontlar çıktı klasöründeki
/// "varliklar" klasörüne kopyalanır.
/// </summary>
public sealed class KjDisaAktarim
{
    private readonly SunucuAyarlari _ayar;
    private readonly KjVarliklar _varliklar;
    private readonly KjFontlar _fontlar;
    private readonly string _runtimeYolu;
    private readonly string _ikonYolu;
    private readonly string _qrYolu;
    private JsonObject? _ikonlar;
    private readonly object _kilit = new();

    public KjDisaAktarim(SunucuAyarlari ayar, KjVarliklar varliklar, KjFontlar fontlar,
        Microsoft.AspNetCore.Hosting.IWebHostEnvironment ortam)
    {
        _ayar = ayar; _varliklar = varliklar; _fontlar = fontlar;
        _runtimeYolu = Path.Combine(ortam.WebRootPath, "js", "kj", "runtime.js");
        _ikonYolu = Path.Combine(ortam.WebRootPath, "js", "kj", "kj-ikonlar.json");
        _qrYolu = Path.Combine(ortam.WebRootPath, "js", "vendor", "qrcode-generator.js");
    }

    /// <summary>Her şablon bu klasöre "&lt;id&gt;.html" olarak yazılır.</summary>
    public string CikisKlasoru => _ayar.KjCikisKlasoru;

    public string HtmlYolu(string id)
        => Path.Combine(CikisKlasoru, id + ".html");

    public string VarlikKlasoru
        => Directory.CreateDirectory(Path.Combine(CikisKlasoru, "varliklar")).FullName;

    /// <summary>Geçerli adlı bir medya varlığını çıktı klasörüne kopyalar.</summary>
    public void VarlikHazirla(string ad)
    {
        if (ad is not null && KjDogrulama.VarlikKurali.IsMatch(ad))
            Kopyala(_varliklar.Yol(ad), Path.Combine(VarlikKlasoru, ad));
    }

    public void Sil(string id)
    {
        try { if (File.Exists(HtmlYolu(id))) File.Delete(HtmlYolu(id)); } catch { }
    }

    /// <summary>
    /// Şablonun kullandığı varlıkları ve fontları kopyalayıp HTML dosyasını yazar.
    /// </summary>
    public void Yaz(KjSablon s)
    {
        lock (_kilit)
        {
            var kok = VarlikKlasoru;

            var fontCss = new StringBuilder();
            foreach (var varlik in s.Katmanlar.Select(k => k.Medya?.Varlik).Where(a => !string.IsNullOrEmpty(a)).Distinct()!)
                Kopyala(_varliklar.Yol(varlik!), Path.Combine(kok, varlik!));

            // Şablonda kullanılan font aileleri.
            var aileler = s.Katmanlar.Where(k => k.Yazi is not null)
                .Select(k => k.Yazi!.Font.ToLowerInvariant())
                .Concat(s.Katmanlar.Select(k => k.Bant?.EtiketFont).Concat(s.Katmanlar.Select(k => k.SonDakika?.EtiketFont))
                    .Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f!.ToLowerInvariant()))
                .ToHashSet();
            var dosyaKok = Directory.CreateDirectory(Path.Combine(kok, "fontlar")).FullName;
            foreach (var blok in KjFontlar.YerlesikBloklar().Where(b => aileler.Contains(b.Aile.ToLowerInvariant())))
                Kopyala(Path.Combine(KjFontlar.YerlesikKlasor ?? "", blok.Dosya), Path.Combine(dosyaKok, blok.Dosya));
            fontCss.Append(KjFontlar.YerlesikCss("varliklar/fontlar/", aileler));
            foreach (var f in _fontlar.Tumu().Where(f => aileler.Contains(f.Aile.ToLowerInvariant())))
            {
                var uzanti = Path.GetExtension(f.Yol).ToLowerInvariant();
                var dosyaAd = f.Id + uzanti;
                var gomulu = new FileInfo(f.Yol).Length <= 40L * 1024 * 1024 && uzanti != ".ttc"
                    && Kopyala(f.Yol, Path.Combine(dosyaKok, dosyaAd));
                fontCss.Append($"@font-face{{font-family:\"{KjFontlar.CssAd(f.Aile)}\";src:local(\"{KjFontlar.CssAd(f.TamAd)}\")");
                if (gomulu) fontCss.Append($",url(\"varliklar/fontlar/{dosyaAd}\")");
                fontCss.Append($";font-weight:{f.Agirlik};font-style:{(f.Italik ? "italic" : "normal")};font-display:block}}\n");
            }

            var html = Html(s, fontCss.ToString());
            var hedef = HtmlYolu(s.Id);
            File.WriteAllText(hedef + ".tmp", html, new UTF8Encoding(false));
            File.Move(hedef + ".tmp", hedef, overwrite: true);
        }
    }

    /// <summary>
    /// Hedef aynı boyutta zaten varsa kopyalamaz; yoksa geçici dosyaya kopyalayıp yerine taşır.
    /// </summary>
    private static bool Kopyala(string? kaynak, string hedef)
    {
        try
        {
            if (kaynak is null || !File.Exists(kaynak)) return false;
            var ks = new FileInfo(kaynak);
            var hs = new FileInfo(hedef);
            if (hs.Exists && hs.Length == ks.Length) return true;
            File.Copy(kaynak, hedef + ".tmp", overwrite: true);
            File.Move(hedef + ".tmp", hedef, overwrite: true);
            return true;
        }
        catch { return File.Exists(hedef); }
    }

    private string IkonlarJson(KjSablon s)
    {
        var ikonlar = s.Katmanlar.Where(k => k.Tur == "ikon" && k.Ikon is not null).ToList();
        if (ikonlar.Count == 0) return "{}";
        try
        {
            _ikonlar ??= JsonNode.Parse(File.ReadAllText(_ikonYolu, Encoding.UTF8))?.AsObject() ?? new JsonObject();
        }
        catch { return "{}"; }
        // {{...}} ifadeli ikon adı önceden bilinemediği için tüm ikonlar gömülür:
        if (ikonlar.Any(k => k.Ikon!.Ad.Contains("{{")))
            return _ikonlar.ToJsonString();
        var secili = new JsonObject();
        foreach (var ad in ikonlar.Select(k => k.Ikon!.Ad.Trim()).Distinct())
        {
            var parca = _ikonlar[ad];
            if (parca is not null) secili[ad] = parca.DeepClone();
        }
        return secili.ToJsonString();
    }

    public string Html(KjSablon s, string fontCss)
    {
        var runtime = File.ReadAllText(_runtimeYolu, Encoding.UTF8);
        var goruntulenen = BetikIcinJson(JsonSerializer.Serialize(s, KjDeposu.Json));
        var ikonlar = BetikIcinJson(IkonlarJson(s));
        var qrBetigi = s.Katmanlar.Any(k => k.Tur == "qr") && File.Exists(_qrYolu)
            ? "<script>\n" + File.ReadAllText(_qrYolu, Encoding.UTF8).Replace("</script", "<\\/script", StringComparison.OrdinalIgnoreCase) + "\n</script>\n"
            : "";
        var yerelAdres = BetikIcinJson(JsonSerializer.Serialize($"http://127.0.0.1:{_ayar.YerelHttpPort}"));

        return $$"""
<!DOCTYPE html>
<html lang="tr">
<head>
<meta charset="utf-8">
<title>{{WebUtility.HtmlEncode(s.Ad)}}</title>
<!-- selvabex KJ Studio şablonu. Elle değiştirmeyin: KJ Studio'da kaydedildiğinde yeniden üretilir. -->
<style>
html,body{margin:0;padding:0;background:transparent;overflow:hidden;width:{{s.Genislik}}px;height:{{s.Yukseklik}}px}
{{fontCss}}</style>
</head>
<body>
<div id="ikj"></div>
{{qrBetigi}}<script>
{{runtime.Replace("</script", "<\\/script", StringComparison.OrdinalIgnoreCase)}}
</script>
<script>
SelvabexKj.yayinaBagla(document.getElementById("ikj"), {{goruntulenen}}, { mod: "yayin", varlikYolu: function (a) { return "varliklar/" + a; }, veriAdresi: {{yerelAdres}}, ikonlar: {{ikonlar}} });
</script>
</body>
</html>
""";
    }

    /// <summary>JSON'u &lt;script&gt; içine güvenle gömülebilecek hale getirir.</summary>
    public static string BetikIcinJson(string json)
        => json.Replace("</", "<\\/").Replace("<!--", "<\\!--")
            .Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
}
