using System.Globalization;
using System.Text;

namespace LanviTec.App.Core.Media;

/// <summary>
/// Türkçe-duyarsız arama katlaması.
///   - Fold: küçük harf (tr-TR), aksanlar silinir, ı→i, ğ→g, ş→s, ç→c, ö→o, ü→u,
///     kesme işaretleri ASCII '\'' olur.
///   - FoldLoose: Fold üstüne ' " ^ silinir, - . _ boşluğa döner.
/// </summary>
public static class SearchFold
{
    /// <summary>Türkçe küçük harf kuralları (I→ı, İ→i).</summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Büyük/küçük harf + aksan/şapka + kesme işaretleri (` ´ ‘ ’ → ') + Türkçe katlama.</summary>
    public static string Fold(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Lower-casing with the tr-TR culture comes before decomposition, so 'I' becomes 'ı' (then
        // 'i') and 'İ' becomes 'i' plus a dot mark that is stripped next.
        var form = text.ToLower(Tr).Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(form.Length);
        foreach (var ch in form)
        {
            // Dropping non-spacing marks after FormD also removes the dot left by 'İ' and the
            // marks of letters such as 'â'.
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            // The 'ğ', 'ş', 'ç', 'ö', 'ü' cases are already decomposed by FormD; 'ı' has no
            // decomposed form and needs its case.
            sb.Append(ch switch
            {
                'ı' => 'i', 'ğ' => 'g', 'ş' => 's', 'ç' => 'c', 'ö' => 'o', 'ü' => 'u',
                '`' or '´' or '‘' or '’' => '\'',
                _ => ch,
            });
        }
        return sb.ToString();
    }

    /// <summary>Gevşek katlama: ' " ^ siliniyor, - . _ boşluğa dönüyor.</summary>
    public static string FoldLoose(string? text)
    {
        var katli = Fold(text);
        var sb = new StringBuilder(katli.Length);
        foreach (var ch in katli)
        {
            switch (ch)
            {
                // Apostrophes are removed, not turned into spaces, so "Ali'nin" and "Alinin"
                // match.
                case '\'' or '"' or '^': continue;
                case '-' or '.' or '_': sb.Append(' '); break;
                default: sb.Append(ch); break;
            }
        }
        return sb.ToString();
    }
}
