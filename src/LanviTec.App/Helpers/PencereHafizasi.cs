/*
 * Remembers each window's last normal position and size in a JSON map keyed by a caller-chosen
 * name. Bagla reads the map when a window is attached and applies the saved bounds only if they
 * pass a size and desktop-overlap check. It then hooks Closing so the window's bounds are written
 * back. Every read re-parses the whole file, and each save reloads it first, so entries stored by
 * other windows are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using LanviTec.App.Core.IO;
using LanviTec.App.Core.Logging;

namespace LanviTec.App.Helpers;

/// <summary>Pencerelerin son konum ve boyutunu ada göre saklar (data/pencereler.json).</summary>
public static class PencereHafizasi
{
    private static string Dosya => Path.Combine(AppPaths.DataRoot, "pencereler.json");

    public static void Bagla(Window pencere, string ad)
    {
        // Saved bounds are used only when they still overlap the current desktop.
        if (Oku().TryGetValue(ad, out var r) && r.Length == 4 && r[2] >= 200 && r[3] >= 150
            && r[0] < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth && r[0] + r[2] > SystemParameters.VirtualScreenLeft
            && r[1] < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight && r[1] + r[3] > SystemParameters.VirtualScreenTop)
        {
            // Manual placement is needed for Left and Top to take effect; with any other startup
            // location WPF would position the window itself. The minimum is 200×150, so a saved
            // width of 190 is ignored.
            pencere.WindowStartupLocation = WindowStartupLocation.Manual;
            pencere.Left = r[0];
            pencere.Top = r[1];
            pencere.Width = r[2];
            pencere.Height = r[3];
        }

        pencere.Closing += (_, _) =>
        {
            try
            {
                // RestoreBounds gives the normal-state rectangle even when the window closes
                // maximized or minimized; it is empty for a window that was never shown, and then
                // nothing is saved.
                var b = pencere.RestoreBounds;
                if (b.IsEmpty) return;
                var tablo = Oku();
                // The entry is stored as [left, top, width, height], the same order the overlap
                // check reads back.
                tablo[ad] = new[] { b.Left, b.Top, b.Width, b.Height };
                AtomicFile.WriteAllText(Dosya, JsonSerializer.Serialize(tablo), true);
            }
            catch (Exception ex)
            {
                AppLog.Debug("Pencere konumu kaydedilemedi: " + ex.Message);
            }
        };
    }

    /// <summary>
    /// A missing file, an unreadable file, invalid JSON or a JSON null all produce an empty map, so
    /// callers never receive null.
    /// </summary>
    private static Dictionary<string, double[]> Oku()
    {
        try
        {
            if (File.Exists(Dosya))
                return JsonSerializer.Deserialize<Dictionary<string, double[]>>(File.ReadAllText(Dosya)) ?? new();
        }
        catch { }
        return new();
    }
}
