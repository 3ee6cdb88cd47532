namespace LanviTec.Server.Promo;

/// <summary>
/// Promo-Selvabex'nın hazır şablonları: şablon adı ve ona ait JSON dosyasının adı.
/// </summary>
public static class PromoSablonlari
{
    /// <summary>
    /// Same name as the first entry in Hazirlar, so the default always resolves to a listed
    /// template.
    /// </summary>
    public const string Varsayilan = "ikrapromo";

    /// <summary>
    /// Each template name pairs with exactly one JSON file name; the order fixes the list order.
    /// </summary>
    public static readonly IReadOnlyList<(string sablonAdi, string dosyaAdi)> Hazirlar = new[]
    {
        ("ikrapromo", "selvabex-promo.json"),
        ("ikrapromocam", "selvabex-promo-cam.json"),
        ("ikrapromoaltbant", "selvabex-promo-alt-bant.json"),
        ("ikrapromokose", "selvabex-promo-kose.json"),
        ("ikrapromosinema", "selvabex-promo-sinema.json"),
    };
}
