/*
 * Central wiring point: ServisleriEkle adds the endpoint groups' services and two data singletons,
 * and Esle maps every endpoint group's routes onto the app.
 */
using LanviTec.Server.Veri;

namespace LanviTec.Server.Uclar;

public static class UcKayitlari
{
    public static void ServisleriEkle(IServiceCollection s)
    {
        KjUclari.ServisleriEkle(s);
        MedyaUclari.ServisleriEkle(s);
        s.AddSingleton<VeriServisi>();
        s.AddSingleton<NamazServisi>();
        HaberBandiUclari.ServisleriEkle(s);
        YedekUclari.ServisleriEkle(s);
        SistemUclari.ServisleriEkle(s);
    }

    /// <summary>
    /// Takes the already built app, whose service collection is closed, so ServisleriEkle has to
    /// run on the builder beforehand.
    /// </summary>
    public static void Esle(WebApplication app)
    {
        OturumUclari.Esle(app);
        DilUclari.Esle(app);
        KullaniciUclari.Esle(app);
        YayinUclari.Esle(app);
        KjUclari.Esle(app);
        MedyaUclari.Esle(app);
        AkilliIsaretUclari.Esle(app);
        ListeUclari.Esle(app);
        VeriUclari.Esle(app);
        HaberBandiUclari.Esle(app);
        YedekUclari.Esle(app);
        SistemUclari.Esle(app);
        TakvimUclari.Esle(app);
        TakvimUclari.KayitPlaniEsle(app);
    }
}
