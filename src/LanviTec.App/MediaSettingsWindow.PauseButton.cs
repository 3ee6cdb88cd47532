/*
 * Keeps the media settings window's video pause/resume button matched to playback state. A single
 * helper takes whether the video is playing and sets both the button's text and its icon glyph
 * from that one flag, so both change together.
 */
using Microsoft.Win32;
using System.Net.Mime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows.Forms; // NotifyIcon için
using System.Collections.Concurrent;
using System.Text.Json;
using System.Drawing;
using System.Linq.Expressions;
using System.Windows.Threading;
using MySqlConnector;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

#nullable disable
namespace LanviTec.App
{
    /// <summary>
    /// MediaSettingsWindow.xaml etkileşim mantığı
    /// </summary>
    public partial class MediaSettingsWindow : Window
    {
        /// <summary>
        /// Callers pass the current playback state, and the button shows the action that would
        /// change it: true (playing) gives the "Duraklat" label, and false gives "Devam".
        /// </summary>
        private void SetMediaKjVideoPauseButton(bool isPlaying)
        {
            MediaKjVideoPauseResumeButton.Content = isPlaying ? "Duraklat" : "Devam";
            // Uses the same condition as the label, so text and glyph always switch together on
            // each call.
            LanviTec.App.Controls.Icon.SetGlyph(MediaKjVideoPauseResumeButton, isPlaying ? "\uE769" : "\uE768");
        }
    }
}
