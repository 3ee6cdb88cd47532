/*
 * Tests the subtitle reader: SRT and WebVTT parsing, byte decoding by BOM, finding a subtitle file
 * beside a video, and EBU STL parsing. Each test builds its own input in memory or in a fresh temp
 * folder, so none depends on another.
 */
using System.Text;
using LanviTec.App.Core.Playout;

namespace LanviTec.Tests.Playout;

public class AltyaziTestleri
{
    [Fact]
    public void SRT_sira_numarasi_etiket_ve_sifir_sureli_satirlari_ayiklar_ve_ust_uste_binende_oncekini_bulur()
    {
        // Cue 2 follows cue 1 with no blank line, yet its number line is not read as text. The
        // italic tag and the {\an8} override are dropped, and the two text lines join with \n. The
        // end "02,5" reads as 2.5 s, and the 6.000 to 6.000 cue is dropped because it has no
        // length.
        var cues = Subtitles.ParseSrt("1\r\n00:00:01,500 --> 00:00:03,000\r\n<i>Merhaba</i>\r\n{\\an8}dünya\r\n2\r\n" +
            "00:00:02,000 --> 00:00:02,5\r\nİkinci\r\n\r\n3\r\n00:00:06,000 --> 00:00:06,000\r\nsıfır\r\n");
        Assert.Equal([new SubtitleCue(1.5, 3, "Merhaba\ndünya"), new SubtitleCue(2, 2.5, "İkinci")], cues);
        Assert.Equal("Merhaba\ndünya", Subtitles.CueAt(cues, 2.7)?.Text);
        // At 2.2 both cues cover the time and the later-starting one wins. At 2.7 the second has
        // ended, so the first is found again. Ends are exclusive, so 3.0 finds nothing.
        Assert.Equal("İkinci", Subtitles.CueAt(cues, 2.2)?.Text);
        Assert.Null(Subtitles.CueAt(cues, 3.0));
        Assert.Null(Subtitles.CueAt(cues, 1.0));
    }

    [Fact]
    public void VTT_saatsiz_zamani_okur_ve_dosya_uzantisina_gore_cozulur()
    {
        var klasor = Directory.CreateTempSubdirectory().FullName;
        var yol = Path.Combine(klasor, "haber.VTT");
        // Times without hours are minutes and seconds, so 01:02.250 is 62.25 s. The align setting
        // and the bold tag are dropped, the cue whose end comes before its start is skipped, and
        // the uppercase .VTT file with a UTF-8 BOM still loads.
        File.WriteAllText(yol, "WEBVTT\n\n00:01.000 --> 01:02.250 align:start\nÜst <b>satır</b>\n\nnot\n00:03.000 --> 00:02.000\nters\n", new UTF8Encoding(true));
        Assert.Equal([new SubtitleCue(1, 62.25, "Üst satır")], Subtitles.Load(yol));
    }

    [Fact]
    public void Metin_kodlamasi_BOMa_gore_yoksa_gecersiz_UTF8de_Windows_1254_ile_cozulur()
    {
        Assert.Equal("ağaç", Subtitles.DecodeText([0xFF, 0xFE, .. Encoding.Unicode.GetBytes("ağaç")]));
        Assert.Equal("şğı", Subtitles.DecodeText([0xFE, 0xF0, 0xFD]));
        Assert.Equal("ü", Subtitles.DecodeText([0xEF, 0xBB, 0xBF, 0xC3, 0xBC]));
    }

    [Fact]
    public void Videonun_yanindaki_altyazi_oncelik_sirasiyla_bulunur()
    {
        var klasor = Directory.CreateTempSubdirectory().FullName;
        var video = Path.Combine(klasor, "film.mp4");
        Assert.Null(Subtitles.FindFor(video));
        foreach (var u in new[] { ".vtt", ".srt", ".stl" }) File.WriteAllText(Path.Combine(klasor, "film" + u), "");
        Assert.Equal(Path.Combine(klasor, "film.srt"), Subtitles.FindFor(video));
        File.WriteAllText(Path.Combine(klasor, "film.tur.srt"), "");
        Assert.Equal(Path.Combine(klasor, "film.tur.srt"), Subtitles.FindFor(video));
    }

    /// <summary>
    /// Builds one 128-byte TTI block. Byte 3 holds the extension block number and byte 15 the
    /// comment flag. Bytes 5–8 and 9–12 hold the in and out times as hours, minutes, seconds and
    /// frames. The 112-byte text field is padded first, then the text is copied over its start.
    /// </summary>
    static byte[] Tti(byte ebn, byte yorum, int[] bas, int[] bit, params byte[] metin)
    {
        var b = new byte[128];
        b[3] = ebn; b[15] = yorum;
        for (int i = 0; i < 4; i++) { b[5 + i] = (byte)bas[i]; b[9 + i] = (byte)bit[i]; }
        Array.Fill(b, (byte)0x8F, 16, 112);
        metin.CopyTo(b, 16);
        return b;
    }

    [Fact]
    public void EBU_STL_uzanti_bloklarini_birlestirir_aksanlari_cevirir_ve_program_baslangicina_gore_kaydirir()
    {
        var gsi = Enumerable.Repeat((byte)' ', 1024).ToArray();
        Encoding.ASCII.GetBytes("STL25.01").CopyTo(gsi, 3);
        Encoding.ASCII.GetBytes("00").CopyTo(gsi, 12);
        Encoding.ASCII.GetBytes("01000000").CopyTo(gsi, 256);
        // The programme starts at 01:00:00:00, and STL25.01 gives 25 frames a second. So the in
        // time 01:00:02:00 is 2 s, and the out time 01:00:04:12 is 4 s + 12/25 = 4.48 s. The 9s in
        // the second block never reach the cue, and the blocks with number 0xFE or comment flag 1
        // add no text.
        int[] bas = [1, 0, 2, 0], bit = [1, 0, 4, 12];
        byte[] stl = [.. gsi,
            .. Tti(0x00, 0, bas, bit, (byte)'K', (byte)'a', 0xCB, (byte)'s', (byte)'a', (byte)'r', 0x8A),
            .. Tti(0xFF, 0, [9, 9, 9, 9], [9, 9, 9, 9], (byte)'d', 0xF5, (byte)'n', (byte)'y', (byte)'a'),
            .. Tti(0xFE, 0, bas, bit, (byte)'x'),
            .. Tti(0xFF, 1, [1, 0, 5, 0], [1, 0, 6, 0], (byte)'y', (byte)'o', (byte)'r', (byte)'u', (byte)'m')];
        var cue = Assert.Single(Subtitles.ParseEbuStl(stl));
        Assert.Equal("Kaşar\ndınya", cue.Text);
        Assert.Equal(2, cue.Start, 3);
        Assert.Equal(4.48, cue.End, 3);
    }
}
