/*
 * Maps KJ item type codes to Turkish display labels after trimming and lowercasing them. Several
 * colour spellings share one label. Null or blank input gives "-", and unknown codes are returned
 * trimmed but with their original casing.
 */
namespace LanviTec.App;

/// <summary>
/// KJ öğe türü kodlarını ekranda gösterilecek Türkçe adlara çevirir.
/// </summary>
public static class MediaKjTypeNames
{
    public static string Display(string? type)
    {
        // Null is turned into an empty string first, so null and whitespace-only input both reach
        // the "-" case.
        return (type ?? "").Trim().ToLowerInvariant() switch
        {
            "__main_video__" => "Ana video",
            "video" => "Video",
            "image" => "Resim",
            "text" => "Yazı",
            "color" or "colour" or "solid_color" => "Renk",
            "web_page" => "Web sayfası",
            "stream" => "Canlı yayın adresi",
            "ndi" => "NDI kaynağı",
            "decklink" => "Kart girişi",
            "sablon" => "Şablon KJ",
            "live_logo" => "Canlı logo",
            "news_ticker" => "Haber bandı",
            "normal_logo" => "Normal logo",
            "ad_logo" => "Reklam logosu",
            "" => "-",
            _ => type!.Trim(),
        };
    }
}
