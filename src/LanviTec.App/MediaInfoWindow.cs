/*
 * Builds a read-only dialog, entirely in code, that describes one media file. The constructor
 * fills three areas: a bottom row of buttons, a left panel with the thumbnail, title, optional
 * program name and category chip, and a scrolling list of fields. The field list is filled in a
 * fixed order: file facts read from disk, technical values taken from the media object, then saved
 * defaults loaded from a JSON file under the app data root. Every lookup that touches the disk,
 * the clipboard or the shell is wrapped in try/catch, so a failure becomes a fallback label or no
 * action. Header, Row, PathRow and PartsRow give all fields the same two-column layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LanviTec.App.Core.Dil;
using LanviTec.App.Core.Media;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Views.Common;

namespace LanviTec.App;

/// <summary>
/// Bir medya dosyasının dosya, teknik ve varsayılan ayar bilgilerini gösteren pencere.
/// </summary>
public sealed class MediaInfoWindow : Window
{
    /// <summary>
    /// Both AddDefaults and SafeProgramName combine this name with AppPaths.DataRoot and pass the
    /// result to ProgramNames.FileNextTo, so both lookups depend on this one location.
    /// </summary>
    private const string DefaultsFileName = "medya-kj-varsayilan.json";

    /// <summary>
    /// These brushes are static, so every window and row reuses the same instances for labels,
    /// values, section headers, the panel background and borders.
    /// </summary>
    private static readonly Brush LabelBrush = new SolidColorBrush(Color.FromRgb(138, 138, 138));
    private static readonly Brush ValueBrush = new SolidColorBrush(Color.FromRgb(208, 214, 220));
    private static readonly Brush HeaderBrush = new SolidColorBrush(Color.FromRgb(216, 149, 73));
    private static readonly Brush PanelBrush = new SolidColorBrush(Color.FromRgb(21, 21, 21));
    private static readonly Brush LineBrush = new SolidColorBrush(Color.FromRgb(42, 42, 42));

    /// <summary>
    /// Set once in the constructor. The thumbnail, file facts, defaults, program name and button
    /// handlers all read it later.
    /// </summary>
    private readonly MediaFile _media;

    /// <summary>
    /// addToPlaylist is optional. When it is given, an extra button calls it and then closes the
    /// window; when it is null, that button is never created.
    /// </summary>
    public MediaInfoWindow(MediaFile media, Action? addToPlaylist = null)
    {
        _media = media;
        Title = "Medya Bilgileri — " + media.DisplayTitle;
        Width = 860;
        Height = 640;
        MinWidth = 640;
        MinHeight = 420;
        ResizeMode = ResizeMode.CanResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(16, 16, 16));
        Foreground = Brushes.White;
        ShowInTaskbar = false;
        AutomationProperties.SetAutomationId(this, "MediaInfoWindow");

        // Order of docking matters: the buttons are added first with Dock.Bottom, so they span the
        // full width at the bottom. The side panel is docked left next, and the scroll viewer is
        // added last, so it fills the remaining space.
        DockPanel root = new() { Margin = new Thickness(16) };

        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        DockPanel.SetDock(buttons, Dock.Bottom);
        buttons.Children.Add(MakeButton("Dosya konumunu aç", "MediaInfoOpenFolderButton", (_, _) => OpenFolder()));
        buttons.Children.Add(MakeButton("Yolu kopyala", "MediaInfoCopyPathButton", (_, _) => CopyPath()));
        if (addToPlaylist is not null)
        {
            // The caller's action runs before Close, so the window is still open while the action
            // executes.
            buttons.Children.Add(MakeButton("Listeye ekle", "MediaInfoAddButton", (_, _) =>
            {
                addToPlaylist();
                Close();
            }));
        }

        Button closeButton = MakeButton("Kapat", "MediaInfoCloseButton", (_, _) => Close());
        // IsCancel makes the Escape key activate this button.
        closeButton.IsCancel = true;
        buttons.Children.Add(closeButton);
        root.Children.Add(buttons);

        StackPanel sidePanel = new()
        {
            Width = 280,
            Margin = new Thickness(0, 0, 18, 0),
        };
        DockPanel.SetDock(sidePanel, Dock.Left);
        sidePanel.Children.Add(BuildThumbnail());
        sidePanel.Children.Add(new TextBlock
        {
            Text = media.DisplayTitle,
            Foreground = ValueBrush,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 4),
        });

        // An empty result covers two cases, a failed lookup or a name equal to the folder name. In
        // both cases the line is left out.
        string programName = SafeProgramName();
        if (!string.IsNullOrWhiteSpace(programName))
        {
            sidePanel.Children.Add(new TextBlock
            {
                Text = programName,
                Foreground = HeaderBrush,
                FontSize = 13.5,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        // The category chip appears only when a category name exists. Its colour string is parsed
        // in BuildCategoryChip.
        if (!string.IsNullOrWhiteSpace(media.CategoryName))
        {
            sidePanel.Children.Add(BuildCategoryChip(media.CategoryName, media.CategoryColor));
        }

        root.Children.Add(sidePanel);

        StackPanel fields = new();
        fields.Children.Add(Header("DOSYA"));
        fields.Children.Add(Row("Dosya adı", media.FileName));
        fields.Children.Add(Row("Klasör", media.ParentFolderName));
        fields.Children.Add(PathRow("Tam yol", media.FilePath));
        // Adds the size and timestamp rows, or a single status row when the file is missing or
        // cannot be read.
        AddFileFacts(fields);

        fields.Children.Add(Header("TEKNİK DETAYLAR"));
        // Negative durations are clamped to zero before the TimeSpan is built, and anything not
        // above zero shows as unknown. Hours come from TotalHours, so lengths over a day do not
        // wrap: 90061 seconds shows as 25:01:01.
        TimeSpan duration = TimeSpan.FromSeconds(Math.Max(0, media.DurationSeconds));
        fields.Children.Add(Row("Süre", media.DurationSeconds > 0
            ? $"{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}"
            : "Bilinmiyor"));
        fields.Children.Add(Row("Çözünürlük", media.Width > 0 && media.Height > 0
            ? $"{media.Width} × {media.Height}"
            : "Bilinmiyor"));
        // Printed with at most two decimals in Turkish format: 29.97 becomes "29,97 fps" and 25
        // becomes "25 fps".
        fields.Children.Add(Row("Kare hızı", media.Fps > 0
            ? media.Fps.ToString("0.##", CultureInfo.GetCultureInfo("tr-TR")) + " fps"
            : "Bilinmiyor"));
        fields.Children.Add(Row("Video kodeki", Fallback(media.VideoCodec)));
        fields.Children.Add(Row("Ses kodeki", Fallback(media.AudioCodec)));
        // Only the value "video", in any casing, is replaced by a capitalized label. Other types
        // are shown as stored, and a blank type falls back to Row's dash.
        fields.Children.Add(Row("Tür", string.Equals(media.MediaType, "video", StringComparison.OrdinalIgnoreCase)
            ? "Video"
            : media.MediaType));
        if (!string.IsNullOrWhiteSpace(media.EngineName))
        {
            fields.Children.Add(Row("Yayın motorundaki adı", media.EngineName));
        }

        AddDefaults(fields);

        // Horizontal scrolling is disabled, so the field column takes the viewport width and long
        // values wrap instead of widening the panel.
        ScrollViewer scroll = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Border
            {
                Background = PanelBrush,
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 12, 16, 8),
                Child = fields,
            },
        };
        root.Children.Add(scroll);

        Content = root;

        // PreviewKeyDown on the window runs before focused controls see the key. Escape therefore
        // closes the window even while the path TextBox has focus.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };

        WindowTheme.Apply(this);
    }

    /// <summary>
    /// Returns a fixed 280×158 frame that holds the thumbnail image or a placeholder text. Any
    /// exception while the file is checked or decoded falls through to the placeholder.
    /// </summary>
    private UIElement BuildThumbnail()
    {
        Border frame = new()
        {
            Width = 280,
            Height = 158,
            Background = new SolidColorBrush(Color.FromRgb(34, 34, 34)),
            BorderBrush = LineBrush,
            BorderThickness = new Thickness(1),
        };

        try
        {
            if (!string.IsNullOrWhiteSpace(_media.ThumbnailPath) && File.Exists(_media.ThumbnailPath))
            {
                BitmapImage bitmap = new();
                bitmap.BeginInit();
                // OnLoad reads the whole image during EndInit, so no file handle is left open
                // afterwards. Freeze makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(_media.ThumbnailPath);
                // The image is decoded 560 pixels wide, twice the 280-pixel frame, instead of at
                // the source's full resolution. The height scales to keep the aspect ratio.
                bitmap.DecodePixelWidth = 560;
                bitmap.EndInit();
                bitmap.Freeze();
                // UniformToFill fills the whole frame and crops whatever overflows, so no
                // letterbox bars appear.
                frame.Child = new Image { Source = bitmap, Stretch = Stretch.UniformToFill };
                return frame;
            }
        }
        catch
        {
        }

        frame.Child = new TextBlock
        {
            Text = "Küçük resim yok",
            Foreground = LabelBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return frame;
    }

    /// <summary>
    /// BrushConverter accepts colour names and hex forms such as #RRGGBB. A string it cannot parse
    /// throws, and the chip then falls back to green.
    /// </summary>
    private static UIElement BuildCategoryChip(string name, string color)
    {
        Brush brush;
        try
        {
            brush = (Brush)new BrushConverter().ConvertFromString(color)!;
        }
        catch
        {
            brush = Brushes.Green;
        }

        StackPanel chip = new()
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // A 10×10 border with a corner radius of 5 draws a round dot in front of the category
        // name.
        chip.Children.Add(new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(5),
            Background = brush,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        chip.Children.Add(new TextBlock { Text = name, Foreground = ValueBrush, FontSize = 13 });
        return chip;
    }

    /// <summary>
    /// Reads the file's metadata once. A missing file adds one status row and returns before the
    /// size and date rows. An exception, for example from a bad path or denied access, adds a
    /// different status row instead.
    /// </summary>
    private void AddFileFacts(StackPanel fields)
    {
        try
        {
            FileInfo info = new(_media.FilePath);
            if (!info.Exists)
            {
                fields.Children.Add(Row("Durum", "Dosya bulunamadı (taşınmış ya da silinmiş olabilir)"));
                return;
            }

            CultureInfo tr = CultureInfo.GetCultureInfo("tr-TR");
            fields.Children.Add(Row("Dosya boyutu", SizeText(info.Length)));
            // Both timestamps are in local time, shown as day.month.year hours:minutes.
            fields.Children.Add(Row("Oluşturulma", info.CreationTime.ToString("dd.MM.yyyy HH:mm", tr)));
            fields.Children.Add(Row("Son değişiklik", info.LastWriteTime.ToString("dd.MM.yyyy HH:mm", tr)));
        }
        catch
        {
            fields.Children.Add(Row("Durum", "Dosyaya erişilemiyor"));
        }
    }

    /// <summary>
    /// Looks up the saved entry for this file and then its program's KJ items. If the second lookup
    /// throws, the entry already found is kept. Anything not found stays empty, so every row below
    /// still appears with a neutral value.
    /// </summary>
    private void AddDefaults(StackPanel fields)
    {
        fields.Children.Add(Header("VARSAYILANLAR (LİSTEYE EKLENİNCE)"));

        MediaKjDefaults.Entry? entry = null;
        List<MediaKjItem> programItems = new();
        try
        {
            string defaultsPath = Path.Combine(AppPaths.DataRoot, DefaultsFileName);
            // The file path goes through MediaKjDefaults.NormalizeKey before the dictionary
            // lookup. TryGetValue leaves entry null when no key matches.
            MediaKjDefaults.Load(defaultsPath).TryGetValue(MediaKjDefaults.NormalizeKey(_media.FilePath), out entry);
            // A null result from Find becomes an empty list, so programItems is never null below.
            programItems = ProgramNames.Find(ProgramNames.FileNextTo(defaultsPath), _media.FilePath)?.KjItems
                ?? new List<MediaKjItem>();
        }
        catch
        {
        }

        // Fixed-type items are filtered out. Each remaining item shows its name, or its type code
        // when the name is blank. For example, if neither is a fixed type, one item named X and
        // one unnamed item of type text give "X, text".
        List<string> kjNames = (entry?.KjItems ?? new List<MediaKjItem>())
            .Where(k => !MediaKjDefaults.IsFixedType(k.Type))
            .Select(k => string.IsNullOrWhiteSpace(k.Name) ? k.Type : k.Name)
            .ToList();
        fields.Children.Add(Row("KJ'ler", kjNames.Count > 0 ? string.Join(", ", kjNames) : "Yok"));

        // This row is shown only when the program has items. The suffix tells the reader which
        // list those items came from.
        if (programItems.Count > 0)
        {
            fields.Children.Add(Row("Program KJ'si",
                string.Join(", ", programItems.Select(k => string.IsNullOrWhiteSpace(k.Name) ? k.Type : k.Name))
                + " (Program Adları)"));
        }

        MediaVideoSettings? video = entry?.Video;
        // Null video settings, or settings marked IsDefault, read as unchanged. Otherwise
        // VideoSummary lists the values that differ.
        fields.Children.Add(Row("Görüntü ayarları",
            video is not null && !video.IsDefault ? VideoSummary(video) : "Değiştirilmemiş"));

        MediaOverlaySettings? overlay = entry?.Overlay;
        // Each overlay flag is nullable, and only set values are listed. A non-empty overlay with
        // none of these three values set therefore yields an empty string, which Row shows as a
        // dash.
        if (overlay is not null && !overlay.IsEmpty)
        {
            List<string> parts = new();
            if (overlay.VideoNewsTickerEnabled is bool tickerEnabled)
            {
                parts.Add("haber bandı " + (tickerEnabled ? "açık" : "kapalı"));
            }

            if (overlay.VideoLiveLogoEnabled is bool liveLogoEnabled)
            {
                parts.Add("canlı logo " + (liveLogoEnabled ? "açık" : "kapalı"));
            }

            if (!string.IsNullOrWhiteSpace(overlay.VideoLogoMode))
            {
                parts.Add("logo modu: " + LogoModeText(overlay.VideoLogoMode));
            }

            fields.Children.Add(Row("Logo ve haber bandı", string.Join(", ", parts)));
        }
        else
        {
            fields.Children.Add(Row("Logo ve haber bandı", "Kategori varsayılanı"));
        }

        // When there is no entry, a fresh MediaSymbolSettings is used, so the row still shows its
        // summary parts.
        fields.Children.Add(PartsRow("Akıllı işaretler",
            (entry?.Symbols ?? new MediaSymbolSettings()).SummaryParts()));

        // Shown only when the entry records who changed it last.
        if (entry is not null && !string.IsNullOrWhiteSpace(entry.UpdatedBy))
        {
            fields.Children.Add(Row("Son değiştiren",
                entry.UpdatedBy + " — " + entry.UpdatedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("tr-TR"))));
        }
    }

    /// <summary>
    /// Lists only the values that differ from neutral by more than 0.0005: pan and rotation 0, zoom
    /// 1, crop 0 to 1, alpha 255. Numbers are printed with three decimals and a Turkish decimal
    /// comma, so a VideoPanX of 0.25 gives "Pan X 0,250 (sağa)". The caller reaches this only when
    /// IsDefault is false, so an empty list still reads as changed.
    /// </summary>
    private static string VideoSummary(MediaVideoSettings v)
    {
        List<string> parts = new();
        CultureInfo tr = CultureInfo.GetCultureInfo("tr-TR");
        string D3(double value) => value.ToString("0.000", tr);

        if (Math.Abs(v.VideoPanY) > 0.0005)
        {
            parts.Add($"Pan Y {D3(v.VideoPanY)} ({(v.VideoPanY < 0 ? "yukarı" : "aşağı")})");
        }

        if (Math.Abs(v.VideoPanX) > 0.0005)
        {
            parts.Add($"Pan X {D3(v.VideoPanX)} ({(v.VideoPanX < 0 ? "sola" : "sağa")})");
        }

        if (Math.Abs(v.VideoZoom - 1) > 0.0005)
        {
            parts.Add("Zoom " + D3(v.VideoZoom));
        }

        // Per-axis zoom is reported separately from uniform zoom, and both axes are printed when
        // either one differs from 1.
        if (Math.Abs(v.VideoZoomX - 1) > 0.0005 || Math.Abs(v.VideoZoomY - 1) > 0.0005)
        {
            parts.Add("Zoom X/Y " + D3(v.VideoZoomX) + " / " + D3(v.VideoZoomY));
        }

        if (Math.Abs(v.VideoRotation) > 0.0005)
        {
            parts.Add("Rotate " + D3(v.VideoRotation));
        }

        // Crop counts as active when any edge has moved inward from the full 0 to 1 frame by more
        // than the tolerance.
        if (v.VideoCropX1 > 0.0005 || v.VideoCropY1 > 0.0005 || v.VideoCropX2 < 0.9995 || v.VideoCropY2 < 0.9995)
        {
            parts.Add($"Crop {D3(v.VideoCropX1)} {D3(v.VideoCropY1)} {D3(v.VideoCropX2)} {D3(v.VideoCropY2)}");
        }

        if (Math.Abs(v.VideoRed) > 0.0005 || Math.Abs(v.VideoGreen) > 0.0005
            || Math.Abs(v.VideoBlue) > 0.0005 || Math.Abs(v.VideoSaturation) > 0.0005)
        {
            parts.Add("renk düzeltme");
        }

        // Alpha is on a 0 to 255 scale. Below 254.5 it is shown as a rounded percentage: 128 gives
        // 128/255×100 = 50.2, shown as "50%".
        if (v.VideoAlpha < 254.5)
        {
            parts.Add("opaklık " + Math.Round(v.VideoAlpha / 255 * 100).ToString() + "%");
        }

        return parts.Count > 0 ? string.Join(", ", parts) : "Değiştirilmiş";
    }

    /// <summary>
    /// Known codes are matched after trimming and lowercasing. Unknown codes are returned exactly
    /// as stored, untrimmed.
    /// </summary>
    private static string LogoModeText(string mode)
    {
        return mode.Trim().ToLowerInvariant() switch
        {
            "auto" => "Otomatik",
            "normal" => "Normal Logo",
            "ad" => "Reklam Logo",
            "none" => "Logo Yok",
            _ => mode,
        };
    }

    /// <summary>
    /// Returns "" when the lookup throws, or when the name equals the parent folder name under an
    /// ordinal comparison. That keeps the side panel from repeating the value already shown in the
    /// folder row.
    /// </summary>
    private string SafeProgramName()
    {
        try
        {
            string name = ProgramNames.ProgramName(
                ProgramNames.FileNextTo(Path.Combine(AppPaths.DataRoot, DefaultsFileName)),
                _media.FilePath);
            return string.Equals(name, _media.ParentFolderName, StringComparison.Ordinal) ? "" : name;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Opens Explorer with the file selected when the file exists. Otherwise it opens the
    /// containing folder if that folder exists, and otherwise does nothing; a null path also ends
    /// in no action. The quotes keep a path with spaces as one argument, and any failure to start
    /// the process is ignored.
    /// </summary>
    private void OpenFolder()
    {
        try
        {
            if (File.Exists(_media.FilePath))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _media.FilePath + "\"")
                {
                    UseShellExecute = true,
                });
            }
            else if (Directory.Exists(Path.GetDirectoryName(_media.FilePath)))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Path.GetDirectoryName(_media.FilePath) + "\"")
                {
                    UseShellExecute = true,
                });
            }
        }
        catch
        {
        }
    }

    private void CopyPath()
    {
        try
        {
            // A null path is passed as an empty string, and any clipboard exception is ignored.
            Clipboard.SetText(_media.FilePath ?? "");
        }
        catch
        {
        }
    }

    private static string Fallback(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "Bilinmiyor" : value;

    /// <summary>
    /// Uses binary units and Turkish decimal commas. For example, 1,610,612,736 bytes gives "1,50
    /// GB" and 5,242,880 gives "5,0 MB". Sizes under 1 MiB round to whole KB, so 300 bytes shows as
    /// "0 KB".
    /// </summary>
    private static string SizeText(long bytes)
    {
        CultureInfo tr = CultureInfo.GetCultureInfo("tr-TR");
        if (bytes >= 1024L * 1024 * 1024)
        {
            return (bytes / (1024d * 1024 * 1024)).ToString("0.00", tr) + " GB";
        }

        if (bytes >= 1024L * 1024)
        {
            return (bytes / (1024d * 1024)).ToString("0.0", tr) + " MB";
        }

        return (bytes / 1024d).ToString("0", tr) + " KB";
    }

    private static TextBlock Header(string text) => new()
    {
        Text = text,
        Foreground = HeaderBrush,
        FontSize = 13,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 10, 0, 8),
    };

    /// <summary>
    /// The label column is a fixed 150 pixels; the value fills the rest and wraps. A blank or null
    /// value shows as a dash. The value's automation name is set to the label, so automation can
    /// find each value by its label.
    /// </summary>
    private static UIElement Row(string label, string? value)
    {
        Grid grid = new() { Margin = new Thickness(0, 0, 0, 7) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        TextBlock labelBlock = new() { Text = label, Foreground = LabelBrush, FontSize = 12 };
        TextBlock valueBlock = new()
        {
            Text = string.IsNullOrWhiteSpace(value) ? "—" : value,
            Foreground = ValueBrush,
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap,
        };
        AutomationProperties.SetName(valueBlock, label);
        Grid.SetColumn(valueBlock, 1);

        grid.Children.Add(labelBlock);
        grid.Children.Add(valueBlock);
        return grid;
    }

    private static UIElement PartsRow(string label, IReadOnlyList<string> parts)
    {
        // Reuses Row's layout by passing a single space, which Row turns into a dash, and then
        // replaces that text with the parts joined by bullets. Index 1 is the value block because
        // Row adds the label first. An empty parts list leaves the value empty rather than showing
        // a dash.
        Grid grid = (Grid)Row(label, " ");
        TextBlock valueBlock = (TextBlock)grid.Children[1];
        valueBlock.Inlines.Clear();
        for (int index = 0; index < parts.Count; index++)
        {
            if (index > 0)
            {
                valueBlock.Inlines.Add(new Run(" • "));
            }

            valueBlock.Inlines.Add(new Run(parts[index]));
        }

        return grid;
    }

    /// <summary>
    /// Works like Row, but the value is a borderless read-only TextBox, so the text can be selected
    /// and copied. Unlike Row, a blank value is not replaced by a dash.
    /// </summary>
    private static UIElement PathRow(string label, string value)
    {
        Grid grid = new() { Margin = new Thickness(0, 0, 0, 7) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        TextBlock labelBlock = new() { Text = label, Foreground = LabelBrush, FontSize = 12 };
        TextBox valueBox = new()
        {
            Text = Ceviri.T(value),
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = ValueBrush,
            FontSize = 13,
            Padding = new Thickness(0),
        };
        AutomationProperties.SetName(valueBox, label);
        Grid.SetColumn(valueBox, 1);

        grid.Children.Add(labelBlock);
        grid.Children.Add(valueBox);
        return grid;
    }

    /// <summary>
    /// Gives each button a fixed automation id and attaches the given click handler.
    /// </summary>
    private static Button MakeButton(string text, string automationId, RoutedEventHandler click)
    {
        Button button = new()
        {
            Content = text,
            MinWidth = 110,
            Height = 32,
            Padding = new Thickness(14, 0, 14, 0),
            Margin = new Thickness(8, 0, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(28, 28, 28)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(58, 58, 58)),
            Foreground = new SolidColorBrush(Color.FromRgb(201, 201, 201)),
        };
        AutomationProperties.SetAutomationId(button, automationId);
        button.Click += click;
        return button;
    }
}
