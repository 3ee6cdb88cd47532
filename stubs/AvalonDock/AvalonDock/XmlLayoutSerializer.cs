// Stand-in for AvalonDock's XmlLayoutSerializer: writes the manager's layout tree to XML in
// AvalonDock's shape (LayoutRoot > RootPanel > LayoutAnchorablePane > LayoutAnchorable with Title,
// ContentId, IsSelected; hidden anchorables under Hidden) and reads it back into a new layout.
// Contents are not written: after loading, each anchorable takes the content of the anchorable with
// the same ContentId in the layout it replaces.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace AvalonDock.Layout.Serialization;

public class XmlLayoutSerializer
{
    private static readonly GridLengthConverter Boy = new();

    public XmlLayoutSerializer(DockingManager manager) => Manager = manager;

    public DockingManager Manager { get; }

    public void Serialize(TextWriter writer)
    {
        var kok = Manager.Layout;
        var kimlik = new Dictionary<LayoutAnchorablePane, string>();
        foreach (var p in kok.Descendents().OfType<LayoutAnchorablePane>()) kimlik[p] = "p" + kimlik.Count;
        new XDocument(new XElement("LayoutRoot",
            kok.RootPanel == null ? null : Yaz(kok.RootPanel, "RootPanel", kimlik),
            new XElement("Hidden", kok.Hidden.Select(a => Yaz(a, null, kimlik))))).Save(writer);
    }

    /// <summary>
    /// Loading here raises no LayoutSerializationCallback, unlike AvalonDock, where a handler can
    /// supply or drop each content before the ContentId match is used.
    /// </summary>
    public void Deserialize(TextReader reader)
    {
        var x = XDocument.Load(reader).Root!;
        var icerik = Manager.Layout?.Descendents().OfType<LayoutAnchorable>().Where(a => a.ContentId != null)
            .GroupBy(a => a.ContentId!).ToDictionary(g => g.Key, g => g.First().Content) ?? new();
        var bolmeler = new Dictionary<string, LayoutAnchorablePane>();
        var kok = new LayoutRoot { RootPanel = x.Element("RootPanel") is { } r ? (LayoutPanel)Oku(r, bolmeler, icerik) : null };
        foreach (var h in x.Element("Hidden")?.Elements() ?? Enumerable.Empty<XElement>())
        {
            var a = PaneliOku(h, icerik);
            a.PreviousContainer = bolmeler.GetValueOrDefault((string?)h.Attribute("PreviousContainerId") ?? "");
            a.PreviousContainerIndex = (int?)h.Attribute("PreviousContainerIndex") ?? 0;
            kok.Hidden.Add(a);
        }
        Manager.Layout = kok;
    }

    private static XElement Yaz(ILayoutElement e, string? ad, Dictionary<LayoutAnchorablePane, string> kimlik)
    {
        if (e is LayoutAnchorable a)
            return new XElement("LayoutAnchorable",
                new XAttribute("Title", a.Title ?? ""), new XAttribute("ContentId", a.ContentId ?? ""),
                a.IsSelected ? new XAttribute("IsSelected", "True") : null,
                a.IsHidden && a.PreviousContainer != null && kimlik.TryGetValue(a.PreviousContainer, out var k) ? new XAttribute("PreviousContainerId", k) : null,
                a.IsHidden ? new XAttribute("PreviousContainerIndex", a.PreviousContainerIndex) : null);
        var g = (ILayoutPositionableElement)e;
        return new XElement(ad ?? e.GetType().Name,
            e is LayoutOrientableGroup o ? new XAttribute("Orientation", o.Orientation) : null,
            e is LayoutAnchorablePane p ? new XAttribute("Id", kimlik[p]) : null,
            new XAttribute("DockWidth", Boy.ConvertToInvariantString(g.DockWidth)!),
            new XAttribute("DockHeight", Boy.ConvertToInvariantString(g.DockHeight)!),
            g.DockMinHeight > 0 ? new XAttribute("DockMinHeight", g.DockMinHeight) : null,
            ((ILayoutContainer)e).Children.Select(c => Yaz(c, null, kimlik)));
    }

    private static ILayoutElement Oku(XElement x, Dictionary<string, LayoutAnchorablePane> bolmeler, Dictionary<string, object?> icerik)
    {
        if (x.Name.LocalName == "LayoutAnchorable") return PaneliOku(x, icerik);
        ILayoutPositionableElement g;
        if (x.Name.LocalName == "LayoutAnchorablePane")
        {
            var p = new LayoutAnchorablePane();
            bolmeler[(string?)x.Attribute("Id") ?? ""] = p;
            foreach (var c in x.Elements("LayoutAnchorable"))
            {
                p.Children.Add(PaneliOku(c, icerik));
                if (string.Equals((string?)c.Attribute("IsSelected"), "True", StringComparison.OrdinalIgnoreCase)) p.SelectedContentIndex = p.Children.Count - 1;
            }
            g = p;
        }
        else
        {
            // Any element other than an anchorable, an anchorable pane or an anchorable pane group
            // is read as a LayoutPanel, whereas AvalonDock restores each element as its own type,
            // documents and floating windows included.
            LayoutOrientableGroup o = x.Name.LocalName == "LayoutAnchorablePaneGroup" ? new LayoutAnchorablePaneGroup() : new LayoutPanel();
            o.Orientation = Enum.Parse<Orientation>((string?)x.Attribute("Orientation") ?? "Horizontal");
            foreach (var c in x.Elements()) o.Children.Add(Oku(c, bolmeler, icerik));
            g = o;
        }
        g.DockWidth = (GridLength)Boy.ConvertFromInvariantString((string?)x.Attribute("DockWidth") ?? "*")!;
        g.DockHeight = (GridLength)Boy.ConvertFromInvariantString((string?)x.Attribute("DockHeight") ?? "*")!;
        g.DockMinHeight = (double?)x.Attribute("DockMinHeight") ?? 0;
        return g;
    }

    private static LayoutAnchorable PaneliOku(XElement x, Dictionary<string, object?> icerik)
    {
        var id = (string?)x.Attribute("ContentId");
        return new LayoutAnchorable { Title = (string?)x.Attribute("Title"), ContentId = id, Content = id != null ? icerik.GetValueOrDefault(id) : null };
    }
}
