using System.Globalization;
using System.Text;

namespace LanviTec.App.Core.Media
{
    /// <summary>
    /// Türkçe için arama katlaması: büyük/küçük harf duyarsız, aksansız ve
    /// Türkçe'ye özgü ı↔i karışıklığını tolere eden.
    ///
    /// İki seviye:
    /// - <see cref="Fold"/>: Türkçe kuralıyla küçük harf + Türkçe harf + aksan
    ///   kaldırma; farklı tek tırnaklar düz tek tırnağa indirilir.
    /// - <see cref="FoldLoose"/>: üstüne tırnak ve ^ atılır, - . _ boşluğa çevrilir.
    /// </summary>
    public static class SearchFold
    {
        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

        public static string Fold(string? text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string lower = text.ToLower(Tr); // Türkçe kuralıyla (I→ı) küçük harfe çevir
            // The NFD step splits 'İ' into 'i' plus a combining dot, and also splits letters such
            // as 'é'; the marks are then dropped.
            string dotless = lower.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(dotless.Length);
            foreach (char ch in dotless)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue; // aksanları at
                sb.Append(ch switch
                {
                    'ı' => 'i',
                    'ğ' => 'g',
                    'ş' => 's',
                    'ç' => 'c',
                    'ö' => 'o',
                    'ü' => 'u',
                    // Farklı tek tırnak işaretlerini düz tek tırnağa indir.
                    '`' or '´' or '‘' or '’' => '\'',
                    _ => ch,
                });
            }
            return sb.ToString();
        }

        public static string FoldLoose(string? text)
        {
            string folded = Fold(text);
            var sb = new StringBuilder(folded.Length);
            foreach (char ch in folded)
            {
                switch (ch)
                {
                    // Quotes and '^' are removed entirely, so "O'Neil" and "ONeil" match.
                    case '"' or '\'' or '^': continue;
                    // Separators become spaces rather than being removed, so word boundaries stay:
                    // "a-b" gives "a b".
                    default: sb.Append(ch is '-' or '.' or '_' ? ' ' : ch); break;
                }
            }
            return sb.ToString();
        }
    }
}
