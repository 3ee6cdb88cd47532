/*
 * Sealed classes with public settable properties hold the settings of one element, KjKatman, and
 * of the option groups it refers to. They define no behaviour, only starting values. Groups typed
 * as nullable start as null and stay absent until assigned. Dolgu, Kenar, Golge, Giris, Cikis and
 * Dongu are created during construction, so reading them on a new instance needs no null check.
 */
using System.Text.Json;

namespace LanviTec.Server.Kj;

public sealed class KjKatman
{
    /// <summary>
    /// Id and Ad start as empty strings rather than null, so a new instance holds null in neither
    /// until null is assigned.
    /// </summary>
    public string Id { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Tur { get; set; } = "kutu";
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// G and H start at 400 and 100, while X, Y and Donme start at 0.
    /// </summary>
    public double G { get; set; } = 400;
    public double H { get; set; } = 100;
    public double Donme { get; set; }
    public double Opaklik { get; set; } = 1;
    public bool Gorunur { get; set; } = true;
    /// <summary>
    /// The scale pair starts at 1 and the CapaX and CapaY pair at 0.5; nothing here limits any of
    /// them to a range.
    /// </summary>
    public double OlcekX { get; set; } = 1;
    public double OlcekY { get; set; } = 1;
    public double CapaX { get; set; } = 0.5;
    public double CapaY { get; set; } = 0.5;
    public bool Kilitli { get; set; }
    /// <summary>
    /// Animasyon is null until assigned. When set, each string key maps to its own list of
    /// KjAnahtarKare, and nothing here rejects empty lists or repeated entries within a list.
    /// </summary>
    public Dictionary<string, List<KjAnahtarKare>>? Animasyon { get; set; }
    public KjAlan? Alan { get; set; }
    /// <summary>
    /// Each property initializer runs with new() for its own instance, so two KjKatman objects
    /// share a KjDolgu, KjKenar or KjGolge only if one is assigned to both.
    /// </summary>
    public KjDolgu Dolgu { get; set; } = new();
    public KjKenar Kenar { get; set; } = new();
    public double Kose { get; set; }
    public KjGolge Golge { get; set; } = new();
    public double Bulaniklik { get; set; }
    public KjYazi? Yazi { get; set; }
    public KjOtomatikBoyut? OtomatikBoyut { get; set; }
    public KjMedya? Medya { get; set; }
    public KjKayan? Kayan { get; set; }
    public KjSaat? Saat { get; set; }
    public KjIkon? Ikon { get; set; }
    public KjQr? Qr { get; set; }
    public KjBant? Bant { get; set; }
    public KjDonen? Donen { get; set; }
    public KjSonDakika? SonDakika { get; set; }
    public KjCam? Cam { get; set; }
    public KjIsik? Isik { get; set; }
    public KjAkis? Akis { get; set; }
    public KjDikeyBoyut? DikeyBoyut { get; set; }
    /// <summary>
    /// Giris and Cikis get separate KjGecis objects, so editing one leaves the other unchanged.
    /// </summary>
    public KjGecis Giris { get; set; } = new();
    public KjGecis Cikis { get; set; } = new();
    public KjDongu Dongu { get; set; } = new();
}

public sealed class KjAlan
{
    public string Anahtar { get; set; } = "";
    public string Etiket { get; set; } = "";
}

public sealed class KjDolgu
{
    /// <summary>
    /// All four properties have defaults, so a new KjDolgu is never missing Renk2 or Aci even when
    /// only Renk is set.
    /// </summary>
    public string Tur { get; set; } = "duz";
    public string Renk { get; set; } = "#ffffff";
    public string Renk2 { get; set; } = "#000000";
    public double Aci { get; set; } = 90;
}

public sealed class KjKenar
{
    public double Kalinlik { get; set; }
    public string Renk { get; set; } = "#000000";
}

public sealed class KjGolge
{
    public bool Acik { get; set; }
    public double X { get; set; }
    /// <summary>
    /// Renk is an eight-digit hex string whose last pair carries alpha. Y and Bulanik start at 4
    /// and 12, while X starts at 0.
    /// </summary>
    public string Renk { get; set; } = "#000000aa";
    public double Y { get; set; } = 4;
    public double Bulanik { get; set; } = 12;
}

public sealed class KjYazi
{
    public string Metin { get; set; } = "";
    public string Font { get; set; } = "Segoe UI";
    public double Boyut { get; set; } = 48;
    /// <summary>
    /// Kalinlik is an int starting at 400, while Boyut, HarfAraligi and SatirYuksekligi are
    /// doubles. Fractional sizes and spacing therefore fit, but fractional weights do not.
    /// </summary>
    public int Kalinlik { get; set; } = 400;
    public bool Italik { get; set; }
    public double HarfAraligi { get; set; }
    public bool BuyukHarf { get; set; }
    public bool EsitRakam { get; set; }
    public double SatirYuksekligi { get; set; } = 1.2;
    /// <summary>
    /// Hizalama and DikeyHizalama are plain strings starting at sol and orta; no check here limits
    /// them to a fixed set.
    /// </summary>
    public string Hizalama { get; set; } = "sol";
    public bool Sigdir { get; set; }
    public bool YonRengi { get; set; }
    public string DikeyHizalama { get; set; } = "orta";
    public bool OtomatikYukseklik { get; set; }
    /// <summary>
    /// ArkaPlan starts empty, while YukselisRengi and DususRengi start with hex colour values.
    /// </summary>
    public string ArkaPlan { get; set; } = "";
    public string YukselisRengi { get; set; } = "#2ecc71";
    public string DususRengi { get; set; } = "#ff4d4f";
}

public sealed class KjCam
{
    public string Tur { get; set; } = "yok";
    public string Renk { get; set; } = "#878787b0";
    public string IsiltiRengi { get; set; } = "#efe5cc";
    public double Bulanik { get; set; } = 18;
}

public sealed class KjIsik
{
    public bool Acik { get; set; }
    public string Renk1 { get; set; } = "#f5c676";
    public string Renk2 { get; set; } = "#fecd88";
    public string Renk3 { get; set; } = "#f2b57e";
    public string Parilti { get; set; } = "#efd13f";
    public double Kalinlik { get; set; } = 4;
    public double Sure { get; set; } = 30;
    /// <summary>
    /// MerkezX and MerkezY start at 0.5, the same as CapaX and CapaY in KjKatman.
    /// </summary>
    public double MerkezX { get; set; } = 0.5;
    public double MerkezY { get; set; } = 0.5;
}

public sealed class KjAkis
{
    public double Bosluk { get; set; }
    public string Hedef { get; set; } = "";
    public string Kenar { get; set; } = "alt";
}

public sealed class KjDikeyBoyut
{
    public double Bosluk { get; set; }
    public bool Ortala { get; set; }
    public string Hedef { get; set; } = "";
}

public sealed class KjOtomatikBoyut
{
    public double EnAz { get; set; }
    public string Hedef { get; set; } = "";
    public double Bosluk { get; set; } = 24;
    public string Sabit { get; set; } = "sol";
}

public sealed class KjMedya
{
    public string Varlik { get; set; } = "";
    public string Sigdirma { get; set; } = "contain";
    /// <summary>
    /// Dongu is true unless set to false, and Sigdirma starts as contain.
    /// </summary>
    public bool Dongu { get; set; } = true;
}

public sealed class KjKayan
{
    public string Metin { get; set; } = "";
    public double Hiz { get; set; } = 120;
    public string Yon { get; set; } = "sola";
    public double Bosluk { get; set; } = 80;
    /// <summary>
    /// Ayirac starts as a single non-ASCII bullet character, so any encoding that stores it must
    /// keep Unicode intact.
    /// </summary>
    public string Ayirac { get; set; } = "•";
}

public sealed class KjSaat
{
    public string Bicim { get; set; } = "HH:mm";
    public string Tur { get; set; } = "saat";
    public string Hedef { get; set; } = "";
    public string Bitis { get; set; } = "";
}

public sealed class KjIkon
{
    public string Ad { get; set; } = "star";
    public double Kalinlik { get; set; } = 2;
}

public sealed class KjQr
{
    public string Metin { get; set; } = "";
    public string OnRenk { get; set; } = "#000000";
    public string ArkaRenk { get; set; } = "#ffffff";
    /// <summary>
    /// Duzeltme is a string rather than an enum, starting at M. Any other text is accepted here.
    /// </summary>
    public string Duzeltme { get; set; } = "M";
}

public sealed class KjBant
{
    /// <summary>
    /// Hiz starts at 0 here, unlike KjKayan.Hiz, which starts at 120.
    /// </summary>
    public double Hiz { get; set; }
    public double EtiketGenislik { get; set; } = 200;
    public string EtiketFont { get; set; } = "";
    public double EtiketBoyut { get; set; } = 25;
    public int EtiketKalinlik { get; set; } = 500;
    public string EtiketYaziRengi { get; set; } = "#ffffff";
    public string Ayirac { get; set; } = "|";
    public double AyiracBosluk { get; set; } = 45;
    /// <summary>
    /// Bolumler starts as an empty list from a collection expression, so it can be enumerated or
    /// added to without a null check. Entries keep insertion order.
    /// </summary>
    public List<KjBantBolumu> Bolumler { get; set; } = [];
}

public sealed class KjBantBolumu
{
    public string Anahtar { get; set; } = "haber";
    public string Etiket { get; set; } = "";
    public string Renk { get; set; } = "#000000";
    public string YaziRengi { get; set; } = "#000000";
    /// <summary>
    /// Acik starts true, so a section added without setting it counts as on.
    /// </summary>
    public bool Acik { get; set; } = true;
}

public sealed class KjDonen
{
    /// <summary>
    /// GorunurSn and GizliSn start at 0, whereas Bekleme and GecisSure start at 5000 and 500.
    /// </summary>
    public double GorunurSn { get; set; }
    public double GizliSn { get; set; }
    public string Kaynak { get; set; } = "doviz";
    public string Metin { get; set; } = "";
    public double Bekleme { get; set; } = 5000;
    public string Yon { get; set; } = "yukari";
    public double GecisSure { get; set; } = 500;
    public double IcBosluk { get; set; } = 14;
    public string Cekilme { get; set; } = "sag";
}

public sealed class KjSonDakika
{
    public double Sure { get; set; }
    /// <summary>
    /// The default Etiket holds the non-ASCII letter İ, which needs a Unicode-aware encoding to
    /// survive storage.
    /// </summary>
    public string Etiket { get; set; } = "SON DAKİKA";
    public double EtiketGenislik { get; set; } = 370;
    public string EtiketFont { get; set; } = "";
    public double EtiketBoyut { get; set; } = 50;
    public int EtiketKalinlik { get; set; } = 800;
    public string EtiketZemin { get; set; } = "#0000002e";
    public string EtiketYaziRengi { get; set; } = "#ffffff";
    public string Zemin { get; set; } = "#620000";
    public string Zemin2 { get; set; } = "#8c0003";
    public string YaziRengi { get; set; } = "#ffffff";
    public bool Parilti { get; set; } = true;
}

public sealed class KjGecis
{
    public double Gecikme { get; set; }
    public string Tur { get; set; } = "yok";
    public string Yon { get; set; } = "sol";
    /// <summary>
    /// Sure starts at 500 and Gecikme at 0, and these same values apply to both Giris and Cikis of
    /// every new KjKatman.
    /// </summary>
    public double Sure { get; set; } = 500;
    public string Yumusatma { get; set; } = "yumusak";
}

public sealed class KjDongu
{
    public string Tur { get; set; } = "yok";
    /// <summary>
    /// Sure starts at 1200, and Tur starts at yok, the same text KjGecis.Tur and KjCam.Tur start
    /// with.
    /// </summary>
    public double Sure { get; set; } = 1200;
}
