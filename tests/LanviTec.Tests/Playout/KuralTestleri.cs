/*
 * Tests small rule and conversion helpers: which remote paths, live addresses, source types and
 * Decklink numbers pass, CSS from KJ colors and fonts, layout cleanup, release-note language
 * choice and encoder fallback. Each call is checked alone with fixed input.
 */
using LanviTec.App.Core.Dil;
using LanviTec.App.Core.Duzen;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Kj;
using LanviTec.App.Core.Remote;

namespace LanviTec.Tests.Playout;

public class KuralTestleri
{
    [Fact]
    public void Uzaktan_gelen_dosya_yolu_yalniz_izinli_kokun_altindaysa_kabul_edilir()
    {
        string?[] kokler = ["", "goreli", "/srv/medya"];
        // Empty and relative roots are skipped and the leading space is trimmed. On success, the
        // full path and the matched root come back.
        Assert.True(RemoteItemRules.IsUnderRoots(" /srv/medya/alt/a.mp4", kokler, out var tam, out var kok));
        Assert.Equal(("/srv/medya/alt/a.mp4", "/srv/medya"), (tam, kok));
        // A sibling folder sharing the prefix, a .. that climbs out, a relative path and a quote
        // in the name are each refused, and the full path is then empty.
        foreach (var yol in new[] { "/srv/medya2/a.mp4", "/srv/medya/../gizli/a.mp4", "medya/a.mp4", "/srv/medya/a\".mp4" })
        {
            Assert.False(RemoteItemRules.IsUnderRoots(yol, kokler, out tam, out _));
            Assert.Equal("", tam);
        }
        Assert.False(RemoteItemRules.IsUnderRoots("//sunucu/pay/a.mp4", ["/srv/medya"], out _, out _));
    }

    [Theory]
    [InlineData("srt://h:9000?latency=200", true)]
    [InlineData("https://h/canli/index.M3U8", true)]
    [InlineData("https://h/video.mp4", false)]
    [InlineData("rtmp://h/a\"b", false)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData("  ", false)]
    public void Canli_kaynak_adresi(string adres, bool gecerli) => Assert.Equal(gecerli, RemoteItemRules.IsSafeLiveUri(adres));

    [Fact]
    public void Kaynak_turu_ve_kart_numarasi()
    {
        // Source types are trimmed and matched without case, null is allowed, and Decklink numbers
        // run from 1 to 16.
        Assert.True(RemoteItemRules.IsAllowedSourceType(" NDI "));
        Assert.True(RemoteItemRules.IsAllowedSourceType(null));
        Assert.False(RemoteItemRules.IsAllowedSourceType("web"));
        Assert.True(RemoteItemRules.TryParseDecklinkDevice(" 16 ", out var n) && n == 16);
        Assert.False(RemoteItemRules.TryParseDecklinkDevice("0", out _));
        Assert.False(RemoteItemRules.TryParseDecklinkDevice("17", out _));
    }

    [Theory]
    [InlineData("#80FF0000", "rgba(255,0,0,0.502)")]
    [InlineData(" #abc ", "#abc")]
    [InlineData("red", "red")]
    [InlineData("rgba(1, 2, 3, 0.5)", "rgba(1, 2, 3, 0.5)")]
    [InlineData("url(x)", "transparent")]
    [InlineData("#GG0000", "transparent")]
    [InlineData(null, "transparent")]
    public void KJ_rengi_CSSe_guvenli_cevrilir(string? renk, string css) => Assert.Equal(css, KjCss.Color(renk));

    [Fact]
    public void KJ_yazi_tipi_bildirimden_tasamaz()
    {
        // A trailing weight word becomes font-weight, so Black gives 900. Characters that could
        // end the quote or the rule are dropped, and if nothing is left, only the fallback list
        // stays.
        Assert.Equal("'Nunito', Arial, sans-serif; font-weight:900", KjCss.FontFamily("Nunito Black"));
        Assert.Equal("'Arial', Arial, sans-serif", KjCss.FontFamily("Ari'al;}<\\"));
        Assert.Equal("Arial, sans-serif", KjCss.FontFamily(" ;{} "));
    }

    [Fact]
    public void Kaldirilan_panel_duzenden_silinir_secim_yerine_gecene_tasinir()
    {
        const string xml = """
            <?xml version="1.0" encoding="utf-8"?>
            <LayoutRoot><LayoutAnchorablePane><LayoutAnchorable ContentId="eski" IsSelected="True" /><LayoutAnchorable ContentId="a" /><LayoutAnchorable ContentId="b" /></LayoutAnchorablePane></LayoutRoot>
            """;
        // Removing the selected panel moves IsSelected to "b" and keeps the XML declaration. With
        // nothing to remove, the very same string comes back, and XML that won't parse is returned
        // as given.
        var yeni = PanelDuzeniGocu.KaldirilmisPanelleriSil(xml, ["eski"], "b")!;
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", yeni);
        Assert.DoesNotContain("eski", yeni);
        Assert.Contains("<LayoutAnchorable ContentId=\"b\" IsSelected=\"True\" />", yeni);
        Assert.Same(xml, PanelDuzeniGocu.KaldirilmisPanelleriSil(xml, ["yok"], "b"));
        Assert.Equal("<bozuk ContentId=\"eski\"", PanelDuzeniGocu.KaldirilmisPanelleriSil("<bozuk ContentId=\"eski\"", ["eski"], "b"));
    }

    [Theory]
    [InlineData("en", "English")]
    [InlineData("de", "Türkçe")]
    public void Surum_notunun_dil_bolumu_secilir(string dil, string metin) =>
        Assert.Equal(metin, SurumNotlari.Sec("önsöz <!-- tr --> Türkçe <!-- EN -->\n English ", dil));

    [Theory]
    [InlineData(null, "libx264")]
    [InlineData("AUTO", "libx264")]
    [InlineData("hevc_nvenc", "libx265")]
    [InlineData("h264_nvenc", "libx264")]
    [InlineData(" libx265 ", "libx265")]
    public void NVENC_yokken_yazilim_kodlayicisina_dusulur(string? secili, string kodlayici)
    {
        // Expects a machine without NVIDIA. NVENC choices fall to the matching libx codec, and
        // null or AUTO falls to libx264.
        Assert.False(VideoEncoders.NvidiaAvailable);
        Assert.Equal(kodlayici, VideoEncoders.Resolve(secili));
    }
}
