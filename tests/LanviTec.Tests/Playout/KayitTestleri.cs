/*
 * Tests recording plans, retention cleanup, slice timing and the as-run log against a fixed
 * Monday, so day and clock results don't depend on when the tests run. Each test that writes files
 * uses its own temp folder.
 */
using System.Text;
using LanviTec.App.Core.Playout;

namespace LanviTec.Tests.Playout;

public class KayitTestleri
{
    static readonly DateTime Pazartesi = new(2025, 3, 10);

    [Fact]
    public void Kayit_plani_gece_yarisini_asan_pencereyi_ertesi_sabaha_tasir()
    {
        Assert.Equal(DayOfWeek.Monday, Pazartesi.DayOfWeek);
        // Day 1 is Monday here. The 02:00:00 end is earlier than the 22:00 start, so the window
        // runs from Monday 22:00 to Tuesday 02:00, which is Monday + 26 h.
        var p = new KayitPlani { Ad = "Gece", Gunler = [1], Baslangic = "22:00", Bitis = "02:00:00" };
        var pencere = (Pazartesi.AddHours(22), Pazartesi.AddHours(26));
        Assert.Equal(pencere, RecordingPlan.AktifPencere(p, Pazartesi.AddHours(22)));
        // The start is inclusive and the end exclusive. So 25.5 h (Tuesday 01:30) still belongs to
        // Monday's window, 26 h does not, and Tuesday 22:30 finds nothing because only Monday is
        // chosen.
        Assert.Equal(pencere, RecordingPlan.AktifPencere(p, Pazartesi.AddHours(25.5)));
        Assert.Null(RecordingPlan.AktifPencere(p, Pazartesi.AddHours(26)));
        Assert.Null(RecordingPlan.AktifPencere(p, Pazartesi.AddHours(21.99)));
        Assert.Null(RecordingPlan.AktifPencere(p, Pazartesi.AddDays(1).AddHours(22.5)));
        p.Acik = false;
        Assert.Null(RecordingPlan.AktifPencere(p, Pazartesi.AddHours(23)));
    }

    [Theory]
    [InlineData("Gece", "1", "19:00", "19:00:00", "program", "Başlangıç ve bitiş aynı olamaz.")]
    [InlineData("Gece", "1,8", "19:00", "20:00", "program", "En az bir gün seçin.")]
    [InlineData("Ge/ce", "1", "19:00", "20:00", "program", "Ad 1-60 karakter olmalı, dosya adında kullanılamayan karakter içermemeli.")]
    [InlineData("Gece", "7", "24:00", "20:00", "program", "Saat anlaşılamadı (ör. 19:00 ya da 19:00:00).")]
    [InlineData("Gece", "7", "19:00", "20:00", "canli", "Kaynak geçersiz.")]
    [InlineData("Gece", "7", "19:00", "20:00", "temiz", null)]
    public void Kayit_plani_dogrulamasi(string ad, string gunler, string bas, string bit, string kaynak, string? hata) =>
        Assert.Equal(hata, RecordingPlan.Dogrula(new KayitPlani
        { Ad = ad, Gunler = gunler.Split(',').Select(int.Parse).ToList(), Baslangic = bas, Bitis = bit, Kaynak = kaynak }));

    [Fact]
    public void Kayit_plani_belgesi_yazilip_okunur_bozuk_dosya_bos_belge_verir()
    {
        var yol = Path.Combine(Directory.CreateTempSubdirectory().FullName, "alt", RecordingPlan.DosyaAdi);
        // Yaz creates the missing "alt" folder, and a file that won't parse reads back as an empty
        // document instead of throwing.
        RecordingPlan.Yaz(yol, new KayitPlaniBelgesi { Planlar = [new KayitPlani { Ad = "A", Gunler = [2, 3] }] });
        Assert.Equal([2, 3], Assert.Single(RecordingPlan.Oku(yol).Planlar).Gunler);
        File.WriteAllText(yol, "{bozuk");
        Assert.Empty(RecordingPlan.Oku(yol).Planlar);
    }

    [Fact]
    public void Saklama_suresi_dolan_kayitlar_addaki_damgaya_gore_silinir_suren_kayit_ve_gecersiz_adlar_kalir()
    {
        var k = Directory.CreateTempSubdirectory().FullName;
        void Yaz(string ad, int boy) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(k, ad))!); File.WriteAllBytes(Path.Combine(k, ad), new byte[boy]); }
        // Against Monday 14:00 and 30 days, only the .MP4 (extension case ignored) and the .ts in
        // a dated subfolder expire. The .mkv is the running recording, one stamp names a day that
        // doesn't exist, .txt and the name without a stamp don't match, and the newest file is 9
        // days old.
        Yaz("kayit_20250101_120000.MP4", 10);
        Yaz(Path.Combine("2025-01-01", "kayit_20250101_130000.ts"), 5);
        Yaz("kayit_20250101_140000.mkv", 7);
        Yaz("kayit_20250230_120000.mp4", 1);
        Yaz("kayit_20250101_120000.txt", 1);
        Yaz("kayit_notlar.mp4", 1);
        Yaz("kayit_20250301_120000.mp4", 1);
        Directory.CreateDirectory(Path.Combine(k, "2025-03-09"));
        var simdi = Pazartesi.AddHours(14);
        var suren = Path.Combine(k, "kayit_20250101_140000.mkv");

        Assert.Equal([Path.Combine(k, "kayit_20250101_120000.MP4"), Path.Combine(k, "2025-01-01", "kayit_20250101_130000.ts")],
            RecordRetention.Expired(k, "kayit", 30, simdi, suren));
        // A keep period of 0 expires nothing.
        Assert.Empty(RecordRetention.Expired(k, "kayit", 0, simdi, null));

        var (sayi, bayt, hatalar) = RecordRetention.Apply(k, "kayit", 30, simdi, suren);
        // Two files of 10 and 5 bytes give 15. The folder they emptied is removed, the folder that
        // was already empty stays, and the root keeps 5 of its 6 files.
        Assert.Equal((2, 15L), (sayi, bayt));
        Assert.Empty(hatalar);
        Assert.False(Directory.Exists(Path.Combine(k, "2025-01-01")));
        Assert.True(Directory.Exists(Path.Combine(k, "2025-03-09")));
        Assert.Equal(5, Directory.GetFiles(k).Length);
    }

    [Theory]
    [InlineData("12:59:57", 60, 3603)]
    [InlineData("23:35:00", 50, 1500)]
    [InlineData("12:10:00", 0, 3000)]
    [InlineData("00:00:00", 15, 900)]
    public void Kayit_dilimi_sonraki_sinira_hizalanir(string saat, int dakika, double saniye) =>
        Assert.Equal(saniye, RtukSchedule.GetDelayToNextBoundary(Pazartesi + TimeSpan.Parse(saat), dakika).TotalSeconds, 3);

    [Fact]
    public void Yayin_kaydi_gunluk_TSVye_tek_baslik_ve_tek_BOM_ile_temiz_alanlar_yazar()
    {
        var k = Directory.CreateTempSubdirectory().FullName;
        AsRunLog.Directory = k;
        // The tab in the title becomes a space, the CR LF in the note becomes two spaces, and
        // 12.54 s is written as 12.5. The skipped event keeps its empty columns.
        AsRunLog.Write(AsRunLog.EventStarted, "Haber\tbülteni", "Haber", 12.54, "C:\\m\\a.mp4", "not\r\nikinci");
        AsRunLog.Write(AsRunLog.EventSkipped, "Reklam");
        // Directory is static. Clearing it stops writing, so the third event leaves no line, and
        // the setting doesn't reach other tests.
        AsRunLog.Directory = null;
        AsRunLog.Write(AsRunLog.EventEnded, "yazilmaz");
        var bayt = File.ReadAllBytes(Assert.Single(Directory.GetFiles(k)));
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bayt[..3]);
        var satirlar = Encoding.UTF8.GetString(bayt[3..]).Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, satirlar.Length);
        Assert.StartsWith("Tarih\tSaat\tOlay", satirlar[0]);
        Assert.EndsWith("\tYAYINA ÇIKTI\tHaber bülteni\tHaber\t12.5\tC:\\m\\a.mp4\tnot  ikinci", satirlar[1]);
        Assert.EndsWith("\tATLANDI\tReklam\t\t\t\t", satirlar[2]);
    }
}
