/*
 * Lists the connected screens in a fixed order and numbers them from 1, for choosing a full-screen
 * output monitor.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanviTec.App.Core.Devices;

/// <summary>Tam ekran çıkışı için seçilebilen bir monitör.</summary>
public sealed class MonitorDescription
{
    public int Number { get; init; }
    public string DeviceName { get; init; } = "";
    public int Width { get; init; }
    public int Height { get; init; }
    public bool IsPrimary { get; init; }

    public override string ToString()
        => $"{Number}. monitör — {Width}x{Height}{(IsPrimary ? " (ana ekran)" : "")}";
}

/// <summary>Bağlı monitörler: 1 numara ana ekran, diğerleri soldan sağa.</summary>
public static class MonitorList
{
    public static List<MonitorDescription> GetMonitors()
    {
        // Primary comes first because true sorts above false in descending order; the rest go by
        // left edge, then top edge. Example: a primary at 0 and screens at -1920 and 1920 become
        // 1, 2 and 3.
        var screens = System.Windows.Forms.Screen.AllScreens
            .OrderByDescending(s => s.Primary)
            .ThenBy(s => s.Bounds.Left)
            .ThenBy(s => s.Bounds.Top)
            .ToList();
        return screens.Select((s, i) => new MonitorDescription
        {
            Number = i + 1,
            DeviceName = s.DeviceName,
            Width = s.Bounds.Width,
            Height = s.Bounds.Height,
            IsPrimary = s.Primary
        }).ToList();
    }
}
