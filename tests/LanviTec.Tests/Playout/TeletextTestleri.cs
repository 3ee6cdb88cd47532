using LanviTec.App.Core.Playout;

namespace LanviTec.Tests.Playout;

public class TeletextTestleri
{
    [Theory]
    [InlineData(0x20, 0x20)]
    [InlineData(0x00, 0x80)]
    [InlineData(0x41, 0xC1)]
    [InlineData(0xC1, 0xC1)]
    public void Tek_eslik_biti(int deger, int beklenen) => Assert.Equal(beklenen, Teletext.Parity(deger));

    [Fact]
    public void Bos_metin_yalniz_silen_baslik_uzun_metin_20_ve_22_satirlari()
    {
        var bos = Assert.Single(Teletext.Page(""));
        Assert.Equal(new byte[] { 0x55, 0x55, 0x27, 0x15, 0x15, 0xD0, 0xD0, 0x15, 0xD0, 0x15, 0xD0, 0x5E, 0x2F }, bos[..13]);

        var pak = Teletext.Page("Bugün hava güneşli, akşam saatlerinde yağmur bekleniyor ve rüzgâr artacak sonra");
        Assert.Equal(3, pak.Count);
        Assert.Equal(new byte[] { 0x15, 0x8C }, pak[1][3..5]);
        Assert.Equal(new byte[] { 0x15, 0x9B }, pak[2][3..5]);
        Assert.All(pak, p => Assert.Equal(45, p.Length));
    }

    [Fact]
    public void Satir_denetim_kodlariyla_ortalanir_ve_Turkce_harfler_ulusal_konumlarina_yazilir()
    {
        var p = Teletext.Row(0, 22, "şİ", turkish: true);
        var d = p[5..];
        Assert.Equal(Teletext.Parity(' '), d[15]);
        Assert.Equal(new[] { Teletext.Parity(0x0D), Teletext.Parity(0x0B), Teletext.Parity(0x0B), Teletext.Parity(0x7B), Teletext.Parity(0x40), Teletext.Parity(0x0A), Teletext.Parity(0x0A) }, d[16..23]);
        Assert.Equal((byte)'?', Teletext.MapChar('ş', turkish: false));
        Assert.Equal(0x3F, Teletext.MapChar('#', turkish: true));
        Assert.Equal(0x22, Teletext.MapChar('“', turkish: false));
        Assert.Equal(45, Teletext.Row(0, 20, new string('a', 50), true).Length);
    }

    [Fact]
    public void Sayfa_numarasi_sinirlanir_ve_onaltilik_okunur_metin_sozcukten_bolunur()
    {
        Assert.Equal(0x150, Teletext.PageCode(150));
        Assert.Equal(0x100, Teletext.PageCode(50));
        Assert.Equal(0x899, Teletext.PageCode(999));
        Assert.Equal(["bir iki", "üç", "uzunsöz", "son"], Teletext.Wrap("bir iki üç\nuzunsözcük son", 7));
    }
}
