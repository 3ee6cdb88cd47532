using System;
using System.Text.RegularExpressions;

namespace LanviTec.App.Core.Dil;

/// <summary>
/// Sürüm notlarından «&lt;!-- dil --&gt;» işaretleriyle ayrılmış bölümlerden istenen dilinkini seçer;
/// o dil yoksa ilk bölümü, hiç işaret yoksa metnin tamamını döndürür.
/// </summary>
public static class SurumNotlari
{
    public static string Sec(string not, string dil)
    {
        if (string.IsNullOrWhiteSpace(not)) return "";
        // Markers are matched case-insensitively, for example "<!-- EN -->".
        var isr = Regex.Matches(not, @"<!--\s*(tr|en|de)\s*-->", RegexOptions.IgnoreCase);
        if (isr.Count == 0) return not.Trim();
        string? ilk = null;
        for (int i = 0; i < isr.Count; i++)
        {
            var bas = isr[i].Index + isr[i].Length;
            // Text before the first marker is ignored; each section runs to the next marker.
            var son = i + 1 < isr.Count ? isr[i + 1].Index : not.Length;
            var govde = not[bas..son].Trim();
            if (string.Equals(isr[i].Groups[1].Value, dil, StringComparison.OrdinalIgnoreCase)) return govde;
            // When the language is missing, the first marked section is returned, even if it is
            // empty.
            ilk ??= govde;
        }
        return ilk ?? "";
    }
}
