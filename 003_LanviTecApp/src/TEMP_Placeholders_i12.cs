// Placeholders (branch i12): bare declarations of types and members owned by other helpers,
// only so the settings windows compile. The lead deletes this file when merging.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanviTec.App.Models;

namespace LanviTec.App
{
    // i11: MainWindow's members the settings windows call.
    public partial class MainWindow : System.Windows.Window
    {
        internal static string NormalizeWebUrl(string text) => throw new NotImplementedException();
        internal static int ParseDecklinkDeviceNumber(string? source) => throw new NotImplementedException();
        internal static string LiveSourcePlayArgs(string? uri) => throw new NotImplementedException();
        internal static MediaKjItem CreateMediaKjItemFromKjItem(KjItem source, bool isEnabled) => throw new NotImplementedException();
        internal static string MediaKjTemplateDataForEngine(MediaKjItem item) => throw new NotImplementedException();
        internal Task<List<string>> ListAudioInputDevicesAsync() => throw new NotImplementedException();
    }
}
