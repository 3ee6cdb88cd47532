/*
 * Checks, for English, German and Turkish, that after Ceviri.Yukle with that language two Turkish
 * source texts come back from Ceviri.T as the expected button label and the update message.
 */
using LanviTec.App.Core.Dil;

namespace LanviTec.Tests.Dil;

public class CeviriTestleri
{
    [Theory]
    [InlineData("en", "Copy Playlist", "New version 2.1.0 is available. To download and install: Settings > Update.")]
    [InlineData("de", "Sendeablauf kopieren", "Neue Version 2.1.0 ist verfügbar. Zum Herunterladen und Installieren: Einstellungen > Update.")]
    [InlineData("tr", "Yayın Listesini Kopyala", "Yeni sürüm 2.1.0 hazır. İndirip kurmak için: Ayarlar > Güncelleme.")]
    public void Gomulu_tablo_ana_pencere_metnini_ve_birlesik_mesaji_secili_dile_cevirir(string dil, string dugme, string mesaj)
    {
        // Yukle is called on the type, not on an instance, so the finally block reloads tr even
        // when the assertion throws, leaving later tests on Turkish.
        try
        {
            Ceviri.Yukle(dil);
            Assert.Equal((dugme, mesaj), (Ceviri.T("Yayın Listesini Kopyala"), Ceviri.T("Yeni sürüm 2.1.0 hazır. İndirip kurmak için: Ayarlar > Güncelleme.")));
        }
        finally { Ceviri.Yukle("tr"); }
    }
}
