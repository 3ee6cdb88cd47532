using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace LanviTec.App.Controls;

/// <summary>
/// Attached Glyph property that shows an icon-font glyph in front of a content control's
/// caption. Setting a glyph swaps in a shared content template; clearing it restores the
/// plain content presenter.
/// </summary>
public static class Icon
{
    /// <summary>Font that carries the icon glyphs; <see cref="BuildTemplate"/>
    /// gives its TextBlock this as the ordered fallback chain.</summary>
    public const string FontFamilyName = "Segoe Fluent Icons, Segoe MDL2 Assets";

    /// <summary>Attached glyph-string property for an otherwise icon-less content control.</summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.RegisterAttached("Glyph", typeof(string), typeof(Icon),
            new PropertyMetadata(null, OnGlyphChanged));

    public static string? GetGlyph(DependencyObject element) => (string?)element.GetValue(GlyphProperty);

    public static void SetGlyph(DependencyObject element, string? value) => element.SetValue(GlyphProperty, value);

    private static DataTemplate? _template;

    /// <summary>
    /// Built once on first use and shared by every control, so OnGlyphChanged can recognise its own
    /// template by reference.
    /// </summary>
    private static DataTemplate Template => _template ??= BuildTemplate();

    private static DataTemplate BuildTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.SetValue(StackPanel.VerticalAlignmentProperty, VerticalAlignment.Center);

        // The name IconGlyph is the target of the empty-caption trigger setter; renaming one
        // requires renaming the other.
        var glyph = new FrameworkElementFactory(typeof(TextBlock), "IconGlyph");
        glyph.SetValue(TextBlock.FontFamilyProperty, new FontFamily(FontFamilyName));
        glyph.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        glyph.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 7, 0));
        // Reads the glyph from the nearest ContentControl ancestor, which is the control holding
        // the attached property, not from the data context.
        glyph.SetBinding(TextBlock.TextProperty, new Binding
        {
            Path = new PropertyPath(GlyphProperty),
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ContentControl), 1)
        });

        var text = new FrameworkElementFactory(typeof(ContentPresenter), "IconText");
        // An empty binding passes the whole content through, so non-string content still renders.
        text.SetBinding(ContentPresenter.ContentProperty, new Binding());
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Keeps access-key underscores in captions working, as the plain presenter would.
        text.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);

        panel.AppendChild(glyph);
        panel.AppendChild(text);

        var template = new DataTemplate { VisualTree = panel };

        // No caption → hide the text presenter and drop the glyph's gap.
        foreach (var emptyValue in new object?[] { null, "" })
        {
            // One trigger each for null and empty string, since a single DataTrigger matches only
            // one value.
            var trigger = new DataTrigger
            {
                Binding = new Binding(),
                Value = emptyValue
            };
            trigger.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0), "IconGlyph"));
            trigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "IconText"));
            template.Triggers.Add(trigger);
        }
        // Sealing makes the shared instance read-only, so no control can alter it for the others.
        template.Seal();

        return template;
    }

    private static void OnGlyphChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ContentControl control) return;

        // Null, empty or a non-string value all count as clearing the glyph.
        if (!string.IsNullOrEmpty(e.NewValue as string))
        {
            // Compared first so repeated glyph changes do not reassign the template and rebuild
            // the content.
            if (control.ContentTemplate != Template) control.ContentTemplate = Template;
        }
        else if (_template is not null && ReferenceEquals(_template, control.ContentTemplate))
            control.ClearValue(ContentControl.ContentTemplateProperty); // restore the plain text presenter
    }
}
