/*
 * Resolves a country code and a region name, optionally refined by coordinates, to an IANA time
 * zone name. The static constructor registers one rule per country through Ekle, storing region
 * names in the folded form produced by NamazServisi.Katla. Bul folds the caller's region the same
 * way and looks it up, falling back to the country's default when there is no match. For the
 * United States it may then override the result by longitude or latitude. EskiAdlar is a separate
 * table from current zone names to older ones, and Bul does not consult it.
 */
namespace LanviTec.Server.Veri;

/// <summary>
/// Çok saat dilimli ülkelerde, ülke kodu ve vilayet (bölge) bilgisinden IANA
/// saat dilimine eşleme. Kuralı olmayan ülke için sonuç null'dur; bölgesi
/// bilinmeyen yerler ülkenin varsayılan dilimine düşer (varsa).
/// </summary>
public static class NamazDilimleri
{
    /// <summary>
    /// Varsayilan is the zone for regions without their own entry, and an empty string means there
    /// is none. Bolgeler is keyed by folded region name.
    /// </summary>
    private sealed record Kural(string Varsayilan, Dictionary<string, string> Bolgeler);

    /// <summary>
    /// Country codes match regardless of case, so "us" finds the US rule. Region keys use the
    /// default comparer instead and depend on Katla's output.
    /// </summary>
    private static readonly Dictionary<string, Kural> Kurallar =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Bir ülkenin varsayılan dilimini ve bölge → dilim gruplarını kaydeder.
    /// Varsayılanı boş olan ülkede bilinmeyen bölge için dilim bulunmaz.
    /// </summary>
    private static void Ekle(string ulke, string varsayilan,
        params (string Dilim, string Bolgeler)[] gruplar)
    {
        // Each group's region list is split on '|', and every folded name points to that group's
        // zone. A region repeated later overwrites the earlier one, and registering the same
        // country again replaces its whole rule. A country with no groups resolves only to its
        // default.
        var bolgeler = new Dictionary<string, string>();
        foreach (var (dilim, liste) in gruplar)
            foreach (var bolge in liste.Split('|'))
                bolgeler[NamazServisi.Katla(bolge)] = dilim;
        Kurallar[ulke] = new Kural(varsayilan, bolgeler);
    }

    /// <summary>
    /// Güncel IANA saat dilimi adlarını eski karşılıklarına eşler
    /// ("Asia/Yangon" → "Asia/Rangoon").
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> EskiAdlar =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Europe/Kyiv"] = "Europe/Kiev",
            ["America/Nuuk"] = "America/Godthab",
            ["Asia/Ho_Chi_Minh"] = "Asia/Saigon",
            ["Asia/Kolkata"] = "Asia/Calcutta",
            ["Asia/Yangon"] = "Asia/Rangoon",
            ["Asia/Kathmandu"] = "Asia/Katmandu",
            ["Atlantic/Faroe"] = "Atlantic/Faeroe",
            ["Pacific/Kanton"] = "Pacific/Enderbury",
            ["America/Ciudad_Juarez"] = "America/Ojinaga",
            ["Asia/Thimphu"] = "Asia/Thimbu",
            ["Asia/Dhaka"] = "Asia/Dacca",
            ["Asia/Kashgar"] = "Asia/Urumqi",
            ["Pacific/Pohnpei"] = "Pacific/Ponape",
            ["Pacific/Chuuk"] = "Pacific/Truk",
            ["Africa/Asmara"] = "Africa/Asmera"
        };

    /// <summary>
    /// Rules are built once, when the type is first used, so initialization depends on
    /// NamazServisi.Katla. US, Canada and Australia have empty defaults, so a region missing from
    /// their lists yields null rather than a guess. The other countries fall back to their default.
    /// Some registered zone names, such as Europe/Kyiv and America/Nuuk, are keys in EskiAdlar.
    /// </summary>
    static NamazDilimleri()
    {
        // US states that span two zones are listed under a single zone here, and Bul corrects them
        // by coordinates.
        Ekle("US", "", // ABD: varsayılan dilim yok
            ("America/New_York", "Connecticut|Delaware|District of Columbia|Florida|Georgia|Maine|Maryland|Massachusetts|New Hampshire|New Jersey|New York|North Carolina|Ohio|Pennsylvania|Rhode Island|South Carolina|Vermont|Virginia|West Virginia|Kentucky"),
            ("America/Detroit", "Michigan"),
            ("America/Indiana/Indianapolis", "Indiana"),
            ("America/Chicago", "Alabama|Arkansas|Illinois|Iowa|Kansas|Louisiana|Minnesota|Mississippi|Missouri|Nebraska|North Dakota|Oklahoma|South Dakota|Tennessee|Texas|Wisconsin"),
            ("America/Denver", "Colorado|Montana|New Mexico|Utah|Wyoming"),
            ("America/Boise", "Idaho"),
            ("America/Phoenix", "Arizona"),
            ("America/Los_Angeles", "California|Nevada|Oregon|Washington"),
            ("America/Anchorage", "Alaska"),
            ("Pacific/Honolulu", "Hawaii"));

        Ekle("CA", "", // Kanada
            ("America/Edmonton", "Alberta|Northwest Territories"),
            ("America/Vancouver", "British Columbia"),
            ("America/Winnipeg", "Manitoba"),
            ("America/Moncton", "New Brunswick"),
            ("America/St_Johns", "Newfoundland and Labrador"),
            ("America/Halifax", "Nova Scotia|Prince Edward Island"),
            ("America/Iqaluit", "Nunavut"),
            ("America/Toronto", "Ontario|Quebec"),
            ("America/Regina", "Saskatchewan"),
            ("America/Whitehorse", "Yukon"));

        Ekle("AU", "", // Avustralya
            ("Australia/Sydney", "Australian Capital Territory|New South Wales"),
            ("Australia/Darwin", "Northern Territory"),
            ("Australia/Brisbane", "Queensland"),
            ("Australia/Adelaide", "South Australia"),
            ("Australia/Hobart", "Tasmania"),
            ("Australia/Melbourne", "Victoria"),
            ("Australia/Perth", "Western Australia"));

        // Example: ("BR", "Acre") gives America/Rio_Branco, while ("BR", "Bahia") has no entry and
        // gives America/Sao_Paulo.
        Ekle("BR", "America/Sao_Paulo",
            ("America/Rio_Branco", "Acre"),
            ("America/Manaus", "Amazonas"),
            ("America/Porto_Velho", "Rondônia"),
            ("America/Boa_Vista", "Roraima"),
            ("America/Cuiaba", "Mato Grosso"),
            ("America/Campo_Grande", "Mato Grosso do Sul"));

        Ekle("MX", "America/Mexico_City",
            ("America/Tijuana", "Baja California"),
            ("America/Mazatlan", "Baja California Sur|Sinaloa|Nayarit"),
            ("America/Hermosillo", "Sonora"),
            ("America/Chihuahua", "Chihuahua"),
            ("America/Cancun", "Quintana Roo"));

        Ekle("RU", "Europe/Moscow",
            ("Europe/Kaliningrad", "Kaliningrad Oblast"),
            ("Europe/Samara", "Samara Oblast|Udmurtiya Republic|Astrakhan Oblast|Saratov Oblast|Ulyanovsk"),
            ("Asia/Yekaterinburg", "Bashkortostan Republic|Chelyabinsk|Kurgan Oblast|Orenburg Oblast|Perm Krai|Sverdlovsk Oblast|Tyumen Oblast|Khanty-Mansia|Yamalo-Nenets"),
            ("Asia/Omsk", "Omsk Oblast"),
            ("Asia/Krasnoyarsk", "Altai|Altai Krai|Novosibirsk Oblast|Tomsk Oblast|Kuzbass|Krasnoyarsk Krai|Khakasiya Republic|Republic of Tyva"),
            ("Asia/Irkutsk", "Irkutsk Oblast|Buryatiya Republic"),
            ("Asia/Yakutsk", "Sakha|Amur Oblast|Zabaykalskiy (Transbaikal) Kray"),
            ("Asia/Vladivostok", "Primorye|Khabarovsk|Jewish Autonomous Oblast"),
            ("Asia/Magadan", "Magadan Oblast|Sakhalin Oblast"),
            ("Asia/Kamchatka", "Kamchatka|Chukotka"));

        Ekle("ID", "Asia/Jakarta",
            ("Asia/Makassar", "Bali|East Kalimantan|North Kalimantan|South Kalimantan|East Nusa Tenggara|West Nusa Tenggara|Gorontalo|Central Sulawesi|North Sulawesi|South Sulawesi|Southeast Sulawesi|West Sulawesi"),
            ("Asia/Jayapura", "Maluku|North Maluku|Papua|Central Papua|Highland Papua|South Papua|Southwest Papua|West Papua"));

        Ekle("ES", "Europe/Madrid",
            ("Atlantic/Canary", "Canary Islands"),
            ("Africa/Ceuta", "Ceuta|Melilla"));

        Ekle("PT", "Europe/Lisbon",
            ("Atlantic/Azores", "Azores"),
            ("Atlantic/Madeira", "Madeira"));

        Ekle("KZ", "Asia/Almaty",
            ("Asia/Aqtobe", "Aktobe|Atyrau Oblisi|Mangystau|West Kazakhstan|Kyzylorda"));

        // Çin: tüm ülke tek dilim (Shanghai)
        Ekle("CN", "Asia/Shanghai");

        Ekle("UA", "Europe/Kyiv",
            ("Europe/Simferopol", "Crimea|Sevastopol City"));

        Ekle("CL", "America/Santiago",
            ("America/Punta_Arenas", "Region of Magallanes"));

        Ekle("MN", "Asia/Ulaanbaatar",
            ("Asia/Hovd", "Hovd|Uvs Province|Bayan-Ölgii Province|Govi-Altai Province|Dzabkhan"));

        Ekle("CD", "Africa/Lubumbashi",
            ("Africa/Kinshasa", "Bas-Congo|Kinshasa|Kwango|Kwilu|Mai-Ndombe|Équateur|Mongala|Nord-Ubangi|Sud-Ubangi|Tshuapa"));

        Ekle("EC", "America/Guayaquil",
            ("Pacific/Galapagos", "Galápagos"));

        Ekle("PS", "Asia/Hebron",
            ("Asia/Gaza", "Gaza Strip"));

        Ekle("MY", "Asia/Kuala_Lumpur",
            ("Asia/Kuching", "Sabah|Sarawak|Labuan"));

        Ekle("PG", "Pacific/Port_Moresby",
            ("Pacific/Bougainville", "Bougainville"));

        // Countries registered with only a default resolve every region to that default, because
        // their region table is empty.
        Ekle("DE", "Europe/Berlin");                // Almanya
        Ekle("AR", "America/Argentina/Buenos_Aires");
        Ekle("NZ", "Pacific/Auckland");
        Ekle("CY", "Asia/Nicosia");
        Ekle("UZ", "Asia/Tashkent");
        Ekle("GL", "America/Nuuk");                 // Grönland
        Ekle("TR", "Europe/Istanbul");              // Türkiye
    }

    /// <summary>
    /// (Ülke kodu, vilayet adı) → saat dilimi adı. Bilinmiyor veya kural yok →
    /// null.
    /// Enlem/boylam bilgisi de verilirse, ABD'nin birden fazla dilim kullandığı sınır
    /// illerinde (Idaho/Tennessee/Kentucky/Florida/Texas/Indiana/Güney Dakota/
    /// Nebraska) konuma göre düzeltme yapılır.
    /// </summary>
    public static string? Bul(string? ulke, string? bolge, double enlem, double boylam)
    {
        // A null code becomes "", which no rule uses, so null and unknown countries both return
        // null.
        if (!Kurallar.TryGetValue(ulke ?? "", out var kural)) return null;
        string anahtar = NamazServisi.Katla(bolge);
        // An empty folded region skips the lookup and goes straight to the default, and an empty
        // default turns a miss into null. Example: ("US", "Puerto Rico") finds no key and no
        // default, so it gives null.
        string? dilim = anahtar.Length > 0 && kural.Bolgeler.TryGetValue(anahtar, out var d) ? d
            : kural.Varsayilan.Length > 0 ? kural.Varsayilan : null;

        // Coordinates of exactly (0, 0) count as absent, so the correction runs only for US
        // requests with a real position.
        if (string.Equals(ulke, "US", StringComparison.OrdinalIgnoreCase) && (enlem != 0 || boylam != 0))
        {
            // Each arm checks the folded state name, so its pattern must be written as Katla
            // produces it (for example "SOUTHDAKOTA"). Any state or position that matches no arm
            // keeps the zone found above. Example: Tennessee at longitude -84.0 is above -85.5 and
            // becomes America/New_York, while -86.8 stays America/Chicago. Indiana at longitude
            // -87.3 switches to Chicago only when latitude is above 41.2 or below 38.5.
            dilim = anahtar switch
            {
                "TENNESSEE" when boylam > -85.5 => "America/New_York",
                "KENTUCKY" when boylam < -86 => "America/Chicago",
                "FLORIDA" when boylam < -85.2 => "America/Chicago",
                "TEXAS" when boylam < -104.9 => "America/Denver",
                "INDIANA" when boylam < -87 && (enlem > 41.2 || enlem < 38.5) => "America/Chicago",
                "SOUTHDAKOTA" when boylam < -100.5 => "America/Denver",
                "NEBRASKA" when boylam < -101.5 => "America/Denver",
                "IDAHO" when enlem > 45.5 => "America/Los_Angeles",
                _ => dilim
            };
        }
        // The result may be null, and it is returned as registered, without any mapping through
        // EskiAdlar.
        return dilim;
    }
}
