/*
 * Builds the dock manager's theme as one resource dictionary. It merges the VS2013 dark theme with
 * the app's floating-window styles, then sets ten caption and floating-window brushes on top.
 */
using AvalonDock.Themes;
using Themes = AvalonDock.Themes.VS2013.Themes;
using System;
using System.Windows;
using System.Windows.Media;

namespace LanviTec.App.Styles;

public sealed class SelvabexDockTheme : DictionaryTheme
{
    public SelvabexDockTheme() : base(Build())
    {
    }

    private static ResourceDictionary Build()
    {
        // Keys set directly on the outer dictionary are looked up before its merged dictionaries,
        // so the brushes from Set win over the same keys in the dark theme.
        var dictionary = new ResourceDictionary
        {
            MergedDictionaries =
            {
                new ResourceDictionary
                {
                    Source = new Uri("/AvalonDock.Themes.VS2013;component/DarkTheme.xaml", UriKind.Relative)
                },
                new ResourceDictionary
                {
                    Source = new Uri("/LanviTec.App;component/Styles/DockFloatingStyles.xaml", UriKind.Relative)
                }
            }
        };

        Set(dictionary, Themes.ResourceKeys.ToolWindowCaptionActiveBackground, "#0B0B0B");
        Set(dictionary, Themes.ResourceKeys.ToolWindowCaptionInactiveBackground, "#0B0B0B");
        Set(dictionary, Themes.ResourceKeys.ToolWindowCaptionActiveText, "#D89549");
        Set(dictionary, Themes.ResourceKeys.ToolWindowCaptionInactiveText, "#B8B8B8");
        Set(dictionary, Themes.ResourceKeys.ToolWindowCaptionActiveGrip, "#0B0B0B");
        Set(dictionary, Themes.ResourceKeys.ToolWindowCaptionInactiveGrip, "#0B0B0B");
        Set(dictionary, Themes.ResourceKeys.FloatingToolWindowBackground, "#121212");
        Set(dictionary, Themes.ResourceKeys.FloatingToolWindowBorder, "#3A78B8");
        Set(dictionary, Themes.ResourceKeys.FloatingDocumentWindowBackground, "#121212");
        Set(dictionary, Themes.ResourceKeys.FloatingDocumentWindowBorder, "#3A3A3A");

        return dictionary;
    }

    private static void Set(ResourceDictionary dictionary, object key, string color)
    {
        // The hex text is parsed into a color, e.g. #D89549 gives red 0xD8, green 0x95, blue 0x49.
        // Freezing makes the brush read-only so one instance can be shared by all users of the key
        // and across threads.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        dictionary[key] = brush;
    }
}
