/*
 * Removes LayoutAnchorable elements whose ContentId is in the given set from a saved layout XML
 * string, and returns the rewritten text. If nothing matches or the XML does not parse, the input
 * comes back unchanged. If a removed panel was selected and none of its remaining sibling
 * anchorables is selected, the sibling whose ContentId equals yerineSecilecek is selected instead,
 * or else the first sibling.
 */
using System.Xml.Linq;

namespace LanviTec.App.Core.Duzen;

/// <summary>Kaldırılmış panelleri kaydedilmiş düzenden siler; kalmaları yalnız içerik olmadan
/// boş kaplar üretir.</summary>
public static class PanelDuzeniGocu
{
    public static string? KaldirilmisPanelleriSil(
        string? xml,
        IReadOnlyCollection<string> kimlikler,
        string yerineSecilecek)
    {
        // This quick check needs the exact text ContentId="id" with double quotes, so a layout
        // that matches only in another spelling is returned without being parsed.
        if (string.IsNullOrWhiteSpace(xml) ||
            !kimlikler.Any(id => xml.Contains("ContentId=\"" + id + "\"", StringComparison.Ordinal)))
            return xml;

        XDocument doc;
        try { doc = XDocument.Parse(xml); }
        catch { return xml; }

        var silinenler = doc.Descendants()
            .Where(e => e.Name.LocalName == "LayoutAnchorable" &&
                        kimlikler.Contains((string?)e.Attribute("ContentId") ?? ""))
            .ToList();
        foreach (var silinen in silinenler)
        {
            var parent = silinen.Parent;
            bool seciliydi = SeciliMi(silinen);
            silinen.Remove();
            if (!seciliydi || parent == null) continue;

            var kardesler = parent.Elements()
                .Where(e => e.Name.LocalName == "LayoutAnchorable")
                .ToList();
            if (kardesler.Count == 0 || kardesler.Any(SeciliMi)) continue;

            // Seçili panel silindiyse kalan kardeşlerden biri seçili yapılır.
            var yeni = kardesler.FirstOrDefault(e =>
                string.Equals((string?)e.Attribute("ContentId"), yerineSecilecek, StringComparison.Ordinal))
                ?? kardesler[0];
            yeni.SetAttributeValue("IsSelected", "True");
        }

        // XDocument.ToString leaves out the XML declaration, so when one was present it is written
        // back explicitly in front of the root element.
        return doc.Declaration == null
            ? doc.ToString()
            : doc.Declaration + Environment.NewLine + doc.Root;
    }

    internal static bool SeciliMi(XElement e) =>
        string.Equals((string?)e.Attribute("IsSelected"), "True", StringComparison.OrdinalIgnoreCase);
}
