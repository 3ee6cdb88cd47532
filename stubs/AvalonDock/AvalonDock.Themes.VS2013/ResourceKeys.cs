// Stand-in for AvalonDock's VS2013 theme: the brush keys that the playout's dock theme overrides.
using System.Windows;

namespace AvalonDock.Themes.VS2013.Themes;

/// <summary>
/// This stub declares only these ten keys; AvalonDock's VS2013 ResourceKeys has many more brush
/// keys for the other parts of the dock.
/// </summary>
public static class ResourceKeys
{
    public static readonly ComponentResourceKey ToolWindowCaptionActiveBackground = new(typeof(ResourceKeys), nameof(ToolWindowCaptionActiveBackground));
    public static readonly ComponentResourceKey ToolWindowCaptionInactiveBackground = new(typeof(ResourceKeys), nameof(ToolWindowCaptionInactiveBackground));
    public static readonly ComponentResourceKey ToolWindowCaptionActiveText = new(typeof(ResourceKeys), nameof(ToolWindowCaptionActiveText));
    public static readonly ComponentResourceKey ToolWindowCaptionInactiveText = new(typeof(ResourceKeys), nameof(ToolWindowCaptionInactiveText));
    public static readonly ComponentResourceKey ToolWindowCaptionActiveGrip = new(typeof(ResourceKeys), nameof(ToolWindowCaptionActiveGrip));
    public static readonly ComponentResourceKey ToolWindowCaptionInactiveGrip = new(typeof(ResourceKeys), nameof(ToolWindowCaptionInactiveGrip));
    public static readonly ComponentResourceKey FloatingToolWindowBackground = new(typeof(ResourceKeys), nameof(FloatingToolWindowBackground));
    public static readonly ComponentResourceKey FloatingToolWindowBorder = new(typeof(ResourceKeys), nameof(FloatingToolWindowBorder));
    public static readonly ComponentResourceKey FloatingDocumentWindowBackground = new(typeof(ResourceKeys), nameof(FloatingDocumentWindowBackground));
    public static readonly ComponentResourceKey FloatingDocumentWindowBorder = new(typeof(ResourceKeys), nameof(FloatingDocumentWindowBorder));
}
