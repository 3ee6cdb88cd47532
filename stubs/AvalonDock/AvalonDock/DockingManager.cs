// Stand-in for AvalonDock's DockingManager: a Control that shows its LayoutRoot as nested grids
// (one row or column per visible child of each panel, with grid splitters between them) and each
// anchorable pane as a tab control. Splitter drags write DockHeight/DockWidth back to the layout,
// and the layout's sizes and selected tabs show at once. A tab's menu hides its anchorable.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using AvalonDock.Controls;
using AvalonDock.Layout;
using AvalonDock.Themes;

namespace AvalonDock
{
    [ContentProperty(nameof(Layout))]
    public class DockingManager : Control
    {
        public static readonly DependencyProperty LayoutProperty = DependencyProperty.Register(nameof(Layout), typeof(LayoutRoot), typeof(DockingManager),
            new PropertyMetadata(null, (d, e) => ((DockingManager)d).DuzenDegisti((LayoutRoot?)e.OldValue)));

        public static readonly DependencyProperty ThemeProperty = DependencyProperty.Register(nameof(Theme), typeof(Theme), typeof(DockingManager),
            new PropertyMetadata(null, (d, e) => ((DockingManager)d).TemaDegisti((Theme?)e.OldValue, (Theme?)e.NewValue)));

        private readonly Border _kok = new();
        private readonly List<TabItem> _sekmeler = new();
        private bool _kurulacak;

        public DockingManager()
        {
            AddVisualChild(_kok);
            AddLogicalChild(_kok);
            Layout = new LayoutRoot();
        }

        public LayoutRoot Layout { get => (LayoutRoot)GetValue(LayoutProperty); set => SetValue(LayoutProperty, value); }
        public Theme? Theme { get => (Theme?)GetValue(ThemeProperty); set => SetValue(ThemeProperty, value); }
        /// <summary>
        /// A plain property here, not a dependency property as in AvalonDock, so styles and
        /// bindings can't set it; a new value only shows after the next rebuild.
        /// </summary>
        public double GridSplitterWidth { get; set; } = 6;
        public double GridSplitterHeight { get; set; } = 6;
        /// <summary>Kök panelin görünümü.</summary>
        public LayoutPanelControl? LayoutRootPanel { get; private set; }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _kok;
        protected override IEnumerator LogicalChildren => new object[] { _kok }.GetEnumerator();
        protected override Size MeasureOverride(Size constraint) { _kok.Measure(constraint); return _kok.DesiredSize; }
        protected override Size ArrangeOverride(Size arrangeBounds) { _kok.Arrange(new Rect(arrangeBounds)); return arrangeBounds; }

        private void DuzenDegisti(LayoutRoot? eski)
        {
            if (eski != null) eski.Updated -= YapiDegisti;
            if (Layout != null) Layout.Updated += YapiDegisti;
            Kur();
        }

        // Art arda değişiklikler tek kuruluşta birleşir.
        private void YapiDegisti(object? sender, EventArgs e)
        {
            if (_kurulacak) return;
            _kurulacak = true;
            Dispatcher.BeginInvoke(() => { _kurulacak = false; Kur(); });
        }

        private void TemaDegisti(Theme? eski, Theme? yeni)
        {
            if (eski is DictionaryTheme e) Resources.MergedDictionaries.Remove(e.ThemeResourceDictionary);
            if (yeni is DictionaryTheme y) Resources.MergedDictionaries.Add(y.ThemeResourceDictionary);
        }

        private void Kur()
        {
            // İçerikler yeni sekmelere geçmeden eski sekmelerden ayrılır.
            foreach (var t in _sekmeler) { BindingOperations.ClearAllBindings(t); t.Content = null; }
            _sekmeler.Clear();
            LayoutRootPanel = Layout?.RootPanel is { } p ? Izgara(p) : null;
            _kok.Child = LayoutRootPanel;
        }

        private LayoutPanelControl Izgara(LayoutOrientableGroup g)
        {
            var izgara = new LayoutPanelControl(g);
            bool dikey = g.Orientation == Orientation.Vertical;
            foreach (var c in g.Children.OfType<ILayoutPositionableElement>().Where(c => c.IsVisible))
            {
                if (izgara.Children.Count > 0)
                    Ekle(izgara, new GridSplitter
                    {
                        ResizeDirection = dikey ? GridResizeDirection.Rows : GridResizeDirection.Columns,
                        ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                        HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
                    }, dikey, new GridLength(dikey ? GridSplitterHeight : GridSplitterWidth), null);
                // Only anchorable panes and orientable groups get a view here; AvalonDock's
                // manager also draws document panes, floating windows and auto-hide sides.
                Ekle(izgara, c is LayoutAnchorablePane p ? Sekmeler(p) : Izgara((LayoutOrientableGroup)c), dikey, default, c);
            }
            return izgara;
        }

        private static void Ekle(Grid izgara, UIElement oge, bool dikey, GridLength boy, ILayoutPositionableElement? kaynak)
        {
            DefinitionBase tanim = dikey ? new RowDefinition { Height = boy } : new ColumnDefinition { Width = boy };
            if (kaynak != null)
            {
                // Ayırıcı sürüklenince boy düzene yazılır; düzende değişen boy hemen görünür.
                BindingOperations.SetBinding(tanim, dikey ? RowDefinition.HeightProperty : ColumnDefinition.WidthProperty,
                    new Binding(dikey ? nameof(kaynak.DockHeight) : nameof(kaynak.DockWidth)) { Source = kaynak, Mode = BindingMode.TwoWay });
                if (dikey) BindingOperations.SetBinding(tanim, RowDefinition.MinHeightProperty, new Binding(nameof(kaynak.DockMinHeight)) { Source = kaynak });
            }
            if (tanim is RowDefinition r) { Grid.SetRow(oge, izgara.RowDefinitions.Count); izgara.RowDefinitions.Add(r); }
            else { Grid.SetColumn(oge, izgara.ColumnDefinitions.Count); izgara.ColumnDefinitions.Add((ColumnDefinition)tanim); }
            izgara.Children.Add(oge);
        }

        private TabControl Sekmeler(LayoutAnchorablePane p)
        {
            var tc = new TabControl { TabStripPlacement = Dock.Bottom };
            foreach (var a in p.Children)
            {
                var t = new TabItem();
                t.SetBinding(HeaderedContentControl.HeaderProperty, new Binding(nameof(a.Title)) { Source = a });
                t.SetBinding(ContentControl.ContentProperty, new Binding(nameof(a.Content)) { Source = a });
                // This tab menu offers only Hide, while AvalonDock's anchorable menu also has
                // float, dock and auto-hide commands.
                var gizle = new MenuItem { Header = Properties.Resources.Anchorable_Hide };
                gizle.Click += (_, _) => a.Hide();
                t.ContextMenu = new ContextMenu { Items = { gizle } };
                tc.Items.Add(t);
                _sekmeler.Add(t);
            }
            tc.SetBinding(Selector.SelectedIndexProperty, new Binding(nameof(p.SelectedContentIndex)) { Source = p, Mode = BindingMode.TwoWay });
            return tc;
        }
    }
}

namespace AvalonDock.Controls
{
    /// <summary>Bir panelin görünümü: çocukları satır ya da sütun olarak dizen ızgara.</summary>
    public class LayoutPanelControl : Grid
    {
        public LayoutPanelControl(LayoutOrientableGroup model) => Model = model;
        public LayoutOrientableGroup Model { get; }
    }
}

namespace AvalonDock.Themes
{
    /// <summary>
    /// Unlike AvalonDock's Theme, this one declares no GetResourceUri, so only a DictionaryTheme
    /// adds resources to the manager here.
    /// </summary>
    public abstract class Theme : DependencyObject { }

    /// <summary>Kaynak sözlüğüyle verilen tema; DockingManager sözlüğü kendi kaynaklarına katar.</summary>
    public class DictionaryTheme : Theme
    {
        public DictionaryTheme(ResourceDictionary themeResourceDictionary) => ThemeResourceDictionary = themeResourceDictionary;
        public ResourceDictionary ThemeResourceDictionary { get; }
    }
}

namespace AvalonDock.Properties
{
    /// <summary>DockingManager'ın gösterdiği metinler; arayüz diline göre değiştirilebilir.</summary>
    public static class Resources
    {
        public static string Anchorable_Hide { get; set; } = "Hide";
    }
}
