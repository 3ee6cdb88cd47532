/*
 * Plain data types for a news ticker: a document holds the settings, separate item lists for news,
 * breaking news, road and contact items, a list of strings, and a trash of removed items. The
 * settings nest auto-collection options for news, breaking news and roads, each with its own
 * defaults. An exception type carries a message. Apart from defaults and one factory method,
 * nothing here has logic.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LanviTec.Server.HaberBandi;

// Haber Bandı — ortak model.

// Bantta duran haber / ileti.
public sealed class BantOgesi {
    /// <summary>
    /// Id and Metin start as empty strings, but Ekleyen and Kaynak have no initializer and start
    /// null.
    /// </summary>
    public string Id { get; set; } = "";
    public string Metin { get; set; } = "";
    public DateTime Eklendi { get; set; }
    public string Ekleyen { get; set; }
    public bool Kapali { get; set; }
    public string Kaynak { get; set; }   // haber: "trt:manset" vb.
}

// Bant ayarları.
public sealed class BantAyarlari {
    public int Hiz { get; set; } = 150;
    public bool Haber { get; set; } = true;
    public bool Hava { get; set; } = true;
    public bool Namaz { get; set; } = true;
    public bool Yol { get; set; } = true;
    public bool Iletisim { get; set; } = true;
    public bool AltSerit { get; set; } = true;
    /// <summary>
    /// Starts with five entries, but a setter can replace it with any list, including an empty one.
    /// </summary>
    public List<string> Doviz { get; set; } = new() { "dolar", "euro", "gram", "bist100", "saat" };
    public int SonDakikaSuresi { get; set; } = 8;
    /// <summary>
    /// Each of the four default keys starts at 1, and any other key is absent unless added.
    /// </summary>
    public Dictionary<string, int> Tekrar { get; set; } = new() {
        ["haber"] = 1, ["hava"] = 1, ["namaz"] = 1, ["yol"] = 1
    };

    // Otomatik toplama — haber maddeleri.
    public OtoHaberAyarlari OtoHaber { get; set; } = new OtoHaberAyarlari();

    /// <summary>
    /// Unlike OtoHaber, this starts from SonDakikaVarsayilan, giving one source, EnFazla 5 and
    /// EnEskiSaat 2, while EnFazlaListede stays 20 and both filters stay empty.
    /// </summary>
    public OtoHaberAyarlari OtoSonDakika { get; set; } = OtoHaberAyarlari.SonDakikaVarsayilan();

    // İl il yol durumu.
    public OtoYolAyarlari OtoYol { get; set; } = new OtoYolAyarlari();
}

public sealed class OtoHaberAyarlari {
    public List<string> Kaynaklar { get; set; } = new() { "trt:manset", "trt:gundem" };
    public string Icersin { get; set; } = "";
    public string Icermesin { get; set; } = "";
    public int EnFazla { get; set; } = 10;
    public int EnEskiSaat { get; set; } = 6;
    public int EnFazlaListede { get; set; } = 20;
    // Oto tarama süresi.
    public int OtomatikDakika { get; set; }
    public bool OtomatikYayin { get; set; }

    /// <summary>
    /// The initializer runs after the field defaults, so the two-entry Kaynaklar list is built
    /// first and then replaced, and any member not named keeps its class default.
    /// </summary>
    public static OtoHaberAyarlari SonDakikaVarsayilan() => new() {
        Kaynaklar = new() { "trt:sondakika" },
        EnFazla = 5,
        EnEskiSaat = 2
    };
}

public sealed class OtoYolAyarlari {
    public List<string> Nedenler { get; set; } = new() { "Kar ve Tipi", "Heyelan", "Sel Tahribatı", "Çökme" };
    public string Icersin { get; set; } = "";
    public int EnFazla { get; set; } = 10;
    /// <summary>
    /// It has no initializer, so it starts at 0, while EnFazla starts at 10 and EnFazlaListede at
    /// 20.
    /// </summary>
    public int EnEskiGun { get; set; }
    public int EnFazlaListede { get; set; } = 20;
    public int OtomatikDakika { get; set; }
    public bool OtomatikYayin { get; set; }
}

// Silinen maddeler çöpte durur.
public sealed class SilinenOge {
    /// <summary>
    /// Starts as a new empty item rather than null.
    /// </summary>
    public BantOgesi Oge { get; set; } = new();
    public string Neden { get; set; } = "elle";
    public DateTime Silindi { get; set; }
    public string Silen { get; set; }
    public string Liste { get; set; } = "";
}

public sealed class BantBelgesi {
    public int Surum { get; set; }
    public BantAyarlari Ayarlar { get; set; } = new();
    public List<BantOgesi> Haber { get; set; } = new();
    public List<BantOgesi> SonDakika { get; set; } = new();
    public List<BantOgesi> Yol { get; set; } = new();
    public List<BantOgesi> Iletisim { get; set; } = new();
    public List<string> Alinanlar { get; set; } = new();
    // Çöp.
    public List<SilinenOge> Silinenler { get; set; } = new();
}

/// <summary>
/// Takes only a message, with no inner exception.
/// </summary>
public sealed class BantHatasi : Exception {
    public BantHatasi(string mesaj) : base(mesaj) { }
}
