// Stand-in for AvalonDock's layout model (AvalonDock.Layout): a root with a panel tree of
// orientable groups and anchorable panes, and the hidden anchorables. Hiding moves an anchorable to
// the root's Hidden list and remembers its pane; showing puts it back. There are no floating
// windows or auto-hide sides. Structure changes raise LayoutRoot.Updated; the docking manager
// rebuilds its view from it.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace AvalonDock.Layout;

public interface ILayoutElement
{
    ILayoutContainer? Parent { get; }
    LayoutRoot? Root { get; }
}

public interface ILayoutContainer : ILayoutElement
{
    IEnumerable<ILayoutElement> Children { get; }
    void RemoveChild(ILayoutElement element);
}

public interface ILayoutPositionableElement : ILayoutElement
{
    GridLength DockWidth { get; set; }
    GridLength DockHeight { get; set; }
    double DockMinHeight { get; set; }
    bool IsVisible { get; }
}

public abstract class LayoutElement : ILayoutElement, INotifyPropertyChanged
{
    public ILayoutContainer? Parent { get; internal set; }

    public LayoutRoot? Root
    {
        get
        {
            ILayoutElement? e = this;
            while (e != null && e is not LayoutRoot) e = e.Parent;
            return e as LayoutRoot;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Set<T>(ref T alan, T deger, [CallerMemberName] string ad = "")
    {
        if (EqualityComparer<T>.Default.Equals(alan, deger)) return;
        alan = deger;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ad));
    }

    internal static void Bagla<T>(ObservableCollection<T> liste, ILayoutContainer sahip)
    {
        liste.CollectionChanged += (_, e) =>
        {
            foreach (var c in (e.OldItems ?? Array.Empty<object>()).OfType<LayoutElement>())
                if (c.Parent == sahip) c.Parent = null;
            foreach (var c in (e.NewItems ?? Array.Empty<object>()).OfType<LayoutElement>())
                c.Parent = sahip;
            sahip.Root?.Degisti();
        };
    }
}

[ContentProperty(nameof(Children))]
public abstract class LayoutGroup<T> : LayoutElement, ILayoutContainer, ILayoutPositionableElement where T : class, ILayoutElement
{
    private GridLength _genislik = new(1, GridUnitType.Star), _yukseklik = new(1, GridUnitType.Star);
    private double _enAzYukseklik;

    protected LayoutGroup() => Bagla(Children, this);

    public ObservableCollection<T> Children { get; } = new();
    IEnumerable<ILayoutElement> ILayoutContainer.Children => Children;
    public void RemoveChild(ILayoutElement element) { if (element is T t) Children.Remove(t); }

    public GridLength DockWidth { get => _genislik; set => Set(ref _genislik, value); }
    public GridLength DockHeight { get => _yukseklik; set => Set(ref _yukseklik, value); }
    public double DockMinHeight { get => _enAzYukseklik; set => Set(ref _enAzYukseklik, value); }
    public virtual bool IsVisible => Children.OfType<ILayoutPositionableElement>().Any(c => c.IsVisible);
}

public abstract class LayoutOrientableGroup : LayoutGroup<ILayoutElement>
{
    private Orientation _yon;
    public Orientation Orientation { get => _yon; set => Set(ref _yon, value); }
}

public class LayoutPanel : LayoutOrientableGroup { }

public class LayoutAnchorablePaneGroup : LayoutOrientableGroup { }

public class LayoutAnchorablePane : LayoutGroup<LayoutAnchorable>
{
    private int _secili;

    /// <summary>Seçili sekme; bölme boşalınca ya da küçülünce son sekmeye çekilir.</summary>
    public int SelectedContentIndex
    {
        get => Math.Clamp(_secili, 0, Math.Max(0, Children.Count - 1));
        set { if (value >= 0) Set(ref _secili, value); }
    }

    public override bool IsVisible => Children.Count > 0;
}

[ContentProperty(nameof(Content))]
public class LayoutAnchorable : LayoutElement
{
    private string? _baslik, _kimlik;
    private object? _icerik;

    public string? Title { get => _baslik; set => Set(ref _baslik, value); }
    public string? ContentId { get => _kimlik; set => Set(ref _kimlik, value); }
    public object? Content { get => _icerik; set => Set(ref _icerik, value); }

    public bool IsSelected
    {
        get => Parent is LayoutAnchorablePane p && p.SelectedContentIndex == p.Children.IndexOf(this);
        set { if (value && Parent is LayoutAnchorablePane p) p.SelectedContentIndex = p.Children.IndexOf(this); }
    }

    public bool IsHidden => Parent is LayoutRoot;
    public bool IsVisible => Parent is LayoutAnchorablePane;
    /// <summary>
    /// Fixed false here; in AvalonDock these follow whether the anchorable sits in a floating
    /// window or on an auto-hide side.
    /// </summary>
    public bool IsFloating => false;
    public bool IsAutoHidden => false;

    /// <summary>Gizlenmeden önceki bölme ve oradaki sırası.</summary>
    internal LayoutAnchorablePane? PreviousContainer { get; set; }
    internal int PreviousContainerIndex { get; set; }

    /// <summary>
    /// Unlike AvalonDock's Hide, there is no CanHide check and no Hiding event that could cancel
    /// it.
    /// </summary>
    public void Hide()
    {
        if (Parent is not LayoutAnchorablePane p || p.Root is not LayoutRoot kok) return;
        PreviousContainer = p;
        PreviousContainerIndex = p.Children.IndexOf(this);
        p.Children.Remove(this);
        kok.Hidden.Add(this);
    }

    public void Show()
    {
        if (Parent is not LayoutRoot kok) return;
        kok.Hidden.Remove(this);
        // Önceki bölme düzende kalmadıysa ilk bölmeye, o da yoksa kök panele yeni bir bölmeyle girer.
        var hedef = PreviousContainer?.Root == kok ? PreviousContainer : kok.Descendents().OfType<LayoutAnchorablePane>().FirstOrDefault();
        if (hedef == null)
        {
            hedef = new LayoutAnchorablePane();
            (kok.RootPanel ??= new LayoutPanel()).Children.Add(hedef);
        }
        hedef.Children.Insert(Math.Min(PreviousContainerIndex, hedef.Children.Count), this);
        IsSelected = true;
    }
}

[ContentProperty(nameof(RootPanel))]
public class LayoutRoot : LayoutElement, ILayoutContainer
{
    private LayoutPanel? _panel;

    public LayoutRoot()
    {
        Bagla(Hidden, this);
        RootPanel = new LayoutPanel();
    }

    public LayoutPanel? RootPanel
    {
        get => _panel;
        set
        {
            if (_panel != null) _panel.Parent = null;
            Set(ref _panel, value);
            if (value != null) value.Parent = this;
            Degisti();
        }
    }

    public ObservableCollection<LayoutAnchorable> Hidden { get; } = new();

    /// <summary>
    /// Only the root panel and hidden anchorables here; AvalonDock's root also lists its side
    /// panels and floating windows.
    /// </summary>
    public IEnumerable<ILayoutElement> Children => RootPanel is null ? Hidden : Hidden.Prepend<ILayoutElement>(RootPanel);

    public void RemoveChild(ILayoutElement element)
    {
        if (element == RootPanel) RootPanel = null;
        else if (element is LayoutAnchorable a) Hidden.Remove(a);
    }

    /// <summary>Düzenin yapısı değişti (öğe eklendi, çıkarıldı, gizlendi).</summary>
    public event EventHandler? Updated;
    internal void Degisti() => Updated?.Invoke(this, EventArgs.Empty);
}

public static class LayoutElementExtensions
{
    public static IEnumerable<ILayoutElement> Descendents(this ILayoutElement element)
    {
        if (element is not ILayoutContainer kap) yield break;
        foreach (var c in kap.Children)
        {
            yield return c;
            foreach (var a in c.Descendents()) yield return a;
        }
    }
}
