/*
 * Turns a KJ item's stored geometry, opacity and colour values into engine MIXER commands for one
 * "channel-layer" target. ApplyKjMixerSettingsToChannelAsync sends opacity, anchor, fill, rotation
 * and crop, then calls the colour method. The colour method sends brightness, contrast,
 * saturation, a gamma-only LEVELS command and a colour-grade set. PercentToEngineColorValue maps
 * the UI's percent scale onto the engine's scale, where 1.0 means unchanged.
 */
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Media;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;
using Microsoft.Win32;
using Serilog;
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;

namespace LanviTec.App
{
    public partial class MainWindow : Window
    {
        private async Task ApplyKjMixerSettingsToChannelAsync(KjItem item, int targetChannel)
        {
            string channelLayer = $"{targetChannel}-{item.Layer}";
            // Zoom factors of zero or below count as unset and become 1.0, so an unset value gives
            // full size instead of a collapsed layer; for example Zoom 0.5 with ZoomX 2 gives a
            // final width of 1.0.
            double baseZoom = item.Zoom <= 0 ? 1.0 : item.Zoom;
            double zoomX = item.ZoomX <= 0 ? 1.0 : item.ZoomX;
            double zoomY = item.ZoomY <= 0 ? 1.0 : item.ZoomY;
            double finalWidth = baseZoom * zoomX;
            double finalHeight = baseZoom * zoomY;
            // Pan is added to 0.5 because the anchor is set to the centre below; PanX 0.1 puts the
            // layer centre at 0.6 of the width.
            double fillX = 0.5 + item.PanX;
            double fillY = 0.5 + item.PanY;
            // Alpha is on a 0–255 scale, and 0 or below is treated as opaque; 128 gives 128/255 =
            // 0.502.
            double finalOpacity = item.Alpha <= 0 ? 1.0 : ClampDouble(item.Alpha / 255.0, 0, 1);
            // On channel 4 a layer hidden in the preview is kept playing at zero opacity instead
            // of being stopped.
            if (targetChannel == 4 && IsKjPreviewLayerHidden(item.Layer)) finalOpacity = 0.0;

            // Every number is formatted with InvariantCulture so the decimal separator is always a
            // dot, whatever the system locale.
            await _engine.SendAsync($"MIXER {channelLayer} OPACITY {finalOpacity.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}");
            await _engine.SendAsync($"MIXER {channelLayer} ANCHOR 0.5 0.5");
            await _engine.SendAsync($"MIXER {channelLayer} FILL {fillX.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} {fillY.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} {finalWidth.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} {finalHeight.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}");
            await _engine.SendAsync($"MIXER {channelLayer} ROTATION {item.Rotation.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}");
            await _engine.SendAsync($"MIXER {channelLayer} CROP {item.CropX1.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} {item.CropY1.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} {item.CropX2.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} {item.CropY2.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}");
            await ApplyKjColorMixerSettingsToChannelAsync(item, targetChannel);
        }

        private async Task ApplyKjColorMixerSettingsToChannelAsync(KjItem item, int targetChannel)
        {
            // Only this colour step checks the connection; the geometry commands in the caller are
            // sent without that check.
            if (!_engine.IsConnected)
                return;

            string channelLayer = $"{targetChannel}-{item.Layer}";

            // The Red, Green and Blue fields carry brightness, contrast and gamma respectively.
            double brightness = PercentToEngineColorValue(item.Red);
            double contrast = PercentToEngineColorValue(item.Green);
            double gamma = PercentToEngineColorValue(item.Blue);
            double saturation = PercentToEngineColorValue(item.Saturation);

            await _engine.SendAsync($"MIXER {channelLayer} BRIGHTNESS {brightness.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}");
            await _engine.SendAsync($"MIXER {channelLayer} CONTRAST {contrast.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}");
            await _engine.SendAsync($"MIXER {channelLayer} SATURATION {saturation.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}");

            // LEVELS only controls gamma.
            await _engine.SendAsync($"MIXER {channelLayer} LEVELS 0 1 {gamma.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} 0 1");
            await SendColorGradeCommandsAsync(channelLayer, ColorExtras.From(item));
        }

        /// <summary>
        /// For example, -50 gives 0.5 and +100 gives 2.0, while +150 and -150 are clamped to 2.0
        /// and 0.
        /// </summary>
        internal static double PercentToEngineColorValue(int value)
        {
            // UI: 0%  = normal, -100% = darker/less saturated, +100% = stronger.
            // Engine: 1.0 = normal.
            return ClampDouble(1.0 + (value / 100.0), 0, 2.0);
        }

        /// <summary>
        /// Returns the item's own layer unchanged.
        /// </summary>
        private int GetKjEffectLayer(KjItem item)
        {
            return item.Layer;
        }
    }
}
