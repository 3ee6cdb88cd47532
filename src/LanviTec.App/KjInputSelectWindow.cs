/*
 * A modal dialog that builds one KjItem from a chosen source type. Type buttons pass their Tag to
 * SetSelectedType, which resets the form and fills in per-type defaults. The browse button fills
 * the source and name from a file. Sliders, byte text boxes, the hex box and the picker all route
 * through SetColorValues, which rewrites every color control and the source box while
 * _isUpdatingColorUi stops the change handlers from re-entering. AddButton_Click derives the
 * source and name, validates them, stores CreatedItem and closes with a true result.
 */
using System;
using System.Windows;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Views.Common;

namespace LanviTec.App
{
    public partial class KjInputSelectWindow : Window
    {
        /// <summary>
        /// Set only by AddButton_Click after both checks pass, so it stays null when the dialog is
        /// cancelled or closed any other way.
        /// </summary>
        public KjItem? CreatedItem { get; private set; }

        /// <summary>
        /// Holds the current type key, which decides the browse filter, whether the color handlers
        /// run, the name fallbacks and the fields of the created item.
        /// </summary>
        private string _selectedType = "video";

        public KjInputSelectWindow()
        {
            InitializeComponent();

            WindowChromeHelper.Attach(
                this,
                CustomTitleBar,
                TitleMinimizeButton,
                null,
                TitleCloseButton);

            // Runs after InitializeComponent so the named controls exist, and brings the labels
            // and default name in line with the initial "video" key.
            SetSelectedType("video");
        }

        /// <summary>
        /// Each type button carries its key in Tag. A missing or blank Tag is ignored, so the
        /// current selection stays.
        /// </summary>
        private void SourceTypeButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element)
                return;

            string type = element.Tag?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(type))
                return;

            SetSelectedType(type);
        }

        /// <summary>
        /// Every call first restores the shared state (browse visible, color panel hidden, source
        /// empty), then the matching case overrides only what differs. A key with no case gets just
        /// that reset.
        /// </summary>
        private void SetSelectedType(string type)
        {
            _selectedType = type;

            BrowseButton.Visibility = Visibility.Visible;
            SourceTextBox.Visibility = Visibility.Visible;
            ColorEditorPanel.Visibility = Visibility.Collapsed;

            // Switching type therefore discards whatever was in the source box. Cases that need a
            // starting value set it after this line.
            SourceTextBox.Text = "";

            switch (type)
            {
                case "video":
                    SelectedTypeTitleText.Text = "Video";
                    NameTextBox.Text = "Yeni Video KJ";
                    SourceLabelText.Text = "Video Dosyası";
                    HelpTextBlock.Text = "Video dosyası seçerek KJ kartı oluşturabilirsiniz.";
                    break;

                case "camera":
                    SelectedTypeTitleText.Text = "Kamera";
                    NameTextBox.Text = "Kamera Girişi";
                    SourceLabelText.Text = "DeckLink Cihaz Numarası";
                    SourceTextBox.Text = "1";
                    BrowseButton.Visibility = Visibility.Collapsed;
                    HelpTextBlock.Text = "DeckLink cihaz numarasını yazın. Örnek: 1";
                    break;

                case "ndi":
                    SelectedTypeTitleText.Text = "NDI";
                    NameTextBox.Text = "NDI Girişi";
                    SourceLabelText.Text = "NDI Adresi";
                    SourceTextBox.Text = "ndi://BILGISAYAR/KAYNAK";
                    BrowseButton.Visibility = Visibility.Collapsed;
                    HelpTextBlock.Text = "NDI kaynağını şu biçimde yazın. Örnek: ndi://DESKTOP/VLC";
                    break;

                case "stream":
                    SelectedTypeTitleText.Text = "Stream";
                    NameTextBox.Text = "Stream Kaynağı";
                    SourceLabelText.Text = "Stream Adresi";
                    SourceTextBox.Text = "rtmp://";
                    BrowseButton.Visibility = Visibility.Collapsed;
                    HelpTextBlock.Text = "RTMP, HLS veya desteklenen yayın adresini girin.";
                    break;

                case "web_page":
                    SelectedTypeTitleText.Text = "Web Sayfası";
                    NameTextBox.Text = "Web Sayfası";
                    SourceLabelText.Text = "Web Adresi";
                    SourceTextBox.Text = "https://";
                    BrowseButton.Visibility = Visibility.Collapsed;
                    HelpTextBlock.Text = "HTML/web sayfası adresini girin. Örnek: https://site.com/banner.html";
                    break;

                case "image":
                    SelectedTypeTitleText.Text = "Resim";
                    NameTextBox.Text = "Yeni Resim KJ";
                    SourceLabelText.Text = "Resim Dosyası";
                    HelpTextBlock.Text = "PNG, JPG veya WEBP dosyası seçerek KJ kartı oluşturabilirsiniz.";
                    break;

                case "color":
                    SelectedTypeTitleText.Text = "Renk";
                    NameTextBox.Text = "Renk Alanı";
                    SourceLabelText.Text = "Renk Kodu";
                    BrowseButton.Visibility = Visibility.Collapsed;
                    ColorEditorPanel.Visibility = Visibility.Visible;
                    HelpTextBlock.Text = "Renk kodu #AARRGGBB formatındadır. AA alpha değeridir. Örnek: #ff000000 siyah, #80ff0000 yarı saydam kırmızı.";

                    // Writes "#ff000000" into the hex and source boxes, so a new color item starts
                    // as opaque black instead of the empty source set above.
                    SetColorValues(255, 0, 0, 0);
                    break;

                case "text":
                    SelectedTypeTitleText.Text = "Yazı";
                    NameTextBox.Text = "Yazı KJ";
                    SourceLabelText.Text = "Yazı İçeriği";
                    SourceTextBox.Text = "Yeni KJ Yazısı";
                    BrowseButton.Visibility = Visibility.Collapsed;
                    HelpTextBlock.Text = "Yayına gönderilecek yazı içeriğini girin.";
                    break;
            }
        }

        /// <summary>
        /// Returns the file name without extension, e.g. "C:\clips\intro.mp4" gives "intro". If
        /// Path throws or gives a blank result, as with ".mp4", the trimmed input itself is
        /// returned.
        /// </summary>
        private string GetNameFromPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return "";

            try
            {
                string fileName =
                    System.IO.Path.GetFileNameWithoutExtension(path);

                if (!string.IsNullOrWhiteSpace(fileName))
                    return fileName.Trim();
            }
            catch
            {
            }

            return path.Trim();
        }

        /// <summary>
        /// Counts blank text, the fixed defaults and any name starting with "Yeni " as a
        /// placeholder. The prefix check alone already covers the first four equalities. The
        /// camera, NDI, stream and web defaults are not matched.
        /// </summary>
        private bool IsDefaultName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return true;

            name = name.Trim();

            return
                name.Equals("Yeni KJ", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Yeni Video KJ", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Yeni Resim KJ", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Yeni Text KJ", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Yazı KJ", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Renk Alanı", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("Yeni ", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Priority order. For video or image, a file name taken from the source replaces a
        /// placeholder name. Otherwise the typed name wins, then a name derived from the source,
        /// then a per-type constant. Example: video, typed "Yeni Video KJ", source "D:\a\promo.mov"
        /// gives "promo". Typed "Açılış" with the same source gives "Açılış".
        /// </summary>
        private string GetFinalName(string source)
        {
            string typedName = NameTextBox.Text.Trim();

            bool canUseFileName =
                _selectedType == "video" ||
                _selectedType == "image";

            if (canUseFileName)
            {
                if (!string.IsNullOrWhiteSpace(source))
                {
                    string fileName = GetNameFromPath(source);

                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        if (IsDefaultName(typedName))
                            return fileName;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(typedName))
                return typedName;

            if (!string.IsNullOrWhiteSpace(source))
            {
                string fileName = GetNameFromPath(source);

                if (!string.IsNullOrWhiteSpace(fileName))
                    return fileName;
            }

            // Reached only when both the typed name and the source-derived name are blank.
            switch (_selectedType)
            {
                case "video":
                    return "Video KJ";

                case "image":
                    return "Resim KJ";

                case "camera":
                    return "Kamera Girişi";

                case "ndi":
                    return "NDI Girişi";

                case "stream":
                    return "Stream Kaynağı";

                case "web_page":
                    return "Web Sayfası";

                case "color":
                    return "Renk Alanı";

                case "text":
                    return "Yazı KJ";

                default:
                    return "KJ";
            }
        }

        /// <summary>
        /// The filter depends on the type. On confirm the source becomes the chosen path and the
        /// name is overwritten with the file name, even one typed earlier, unlike the placeholder
        /// check in GetFinalName.
        /// </summary>
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();

            if (_selectedType == "video")
            {
                dialog.Title = LanviTec.App.Core.Dil.Ceviri.T("Video KJ Dosyası Seç");
                dialog.Filter = LanviTec.App.Core.Dil.Ceviri.T("Video Dosyaları|*.mp4;*.mov;*.mxf;*.avi;*.mkv;*.ts;*.mpg;*.mpeg;*.webm;*.m4v|Tüm Dosyalar|*.*");
            }
            else if (_selectedType == "image")
            {
                dialog.Title = LanviTec.App.Core.Dil.Ceviri.T("Resim KJ Dosyası Seç");
                dialog.Filter = "Resim Dosyaları|*.png;*.jpg;*.jpeg;*.webp;*.bmp|Tüm Dosyalar|*.*";
            }
            else
            {
                dialog.Title = "KJ Kaynağı Seç";
                dialog.Filter = "Tüm Dosyalar|*.*";
            }

            if (dialog.ShowDialog(this) == true)
            {
                SourceTextBox.Text = dialog.FileName;

                string fileName = GetNameFromPath(dialog.FileName);

                if (!string.IsNullOrWhiteSpace(fileName))
                    NameTextBox.Text = fileName;
            }
        }
        /// <summary>
        /// True only while SetColorValues is writing to controls. Each color handler returns early
        /// while it is set, so those writes do not fire another parse-and-write cycle back into
        /// SetColorValues.
        /// </summary>
        private bool _isUpdatingColorUi;

        private void ColorSlider_ValueChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingColorUi)
                return;

            // Ignored unless the color type is active, so the color controls never overwrite the
            // source box of another type.
            if (_selectedType != "color")
                return;

            // Named controls can still be null if an event fires while the XAML is loading. The
            // handler does nothing then.
            if (!IsColorUiReady())
                return;

            int alpha = ClampToByte(ColorAlphaSlider.Value);
            int red = ClampToByte(ColorRedSlider.Value);
            int green = ClampToByte(ColorGreenSlider.Value);
            int blue = ClampToByte(ColorBlueSlider.Value);

            SetColorValues(alpha, red, green, blue);
        }

        private void ColorValue_TextChanged(
            object sender,
            System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_isUpdatingColorUi)
                return;

            if (_selectedType != "color")
                return;

            if (!IsColorUiReady())
                return;

            // Blank or non-numeric text falls back to alpha 255 and 0 for the channels.
            // Out-of-range numbers clamp, and because SetColorValues rewrites all the boxes,
            // typing "300" turns into "255" at once.
            int alpha = ParseByteText(ColorAlphaTextBox.Text, 255);
            int red = ParseByteText(ColorRedTextBox.Text, 0);
            int green = ParseByteText(ColorGreenTextBox.Text, 0);
            int blue = ParseByteText(ColorBlueTextBox.Text, 0);

            SetColorValues(alpha, red, green, blue);
        }

        private void ColorHexTextBox_TextChanged(
            object sender,
            System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_isUpdatingColorUi)
                return;

            if (_selectedType != "color")
                return;

            if (!IsColorUiReady())
                return;

            string color = ColorHexTextBox.Text;

            int alpha;
            int red;
            int green;
            int blue;

            // Incomplete input such as "#ff00" leaves every control untouched until the text
            // parses. A valid value is then rewritten in normalized form, e.g. "00FF00" gains
            // alpha ff and becomes "#ff00ff00".
            if (!TryParseEngineColor(
                color,
                out alpha,
                out red,
                out green,
                out blue))
            {
                return;
            }

            SetColorValues(alpha, red, green, blue);
        }

        private void ColorPickerButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The picker is seeded with the current hex. Its result is normalized first, so a
                // 6-digit pick becomes opaque and a wrong-length result becomes "#ff000000". An
                // 8-character value with non-hex digits fails to parse and leaves the colors as
                // they were.
                var window = new ColorPickerWindow(ColorHexTextBox.Text);
                window.Owner = this;
                if (window.ShowDialog() == true)
                {
                    string selected = NormalizeEngineColorCode(window.SelectedHex);

                    int alpha;
                    int red;
                    int green;
                    int blue;

                    if (TryParseEngineColor(selected, out alpha, out red, out green, out blue))
                        SetColorValues(alpha, red, green, blue);
                }
            }
            catch (Exception ex)
            {
                // Any exception while creating or showing the picker is reported here, and the
                // dialog stays open with its previous color.
                AppMessageBox.Show(
                    "Renk seçici açılırken hata oluştu:\n\n" + ex.Message,
                    "Renk Seçici Hatası",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Includes SourceTextBox and the preview because SetColorValues writes to both.
        /// </summary>
        private bool IsColorUiReady()
        {
            return
                ColorAlphaSlider != null &&
                ColorRedSlider != null &&
                ColorGreenSlider != null &&
                ColorBlueSlider != null &&
                ColorAlphaTextBox != null &&
                ColorRedTextBox != null &&
                ColorGreenTextBox != null &&
                ColorBlueTextBox != null &&
                ColorHexTextBox != null &&
                SourceTextBox != null &&
                ColorPreviewRectangle != null;
        }

        /// <summary>
        /// The single writer for the color UI. It clamps the inputs, then updates sliders, byte
        /// boxes, hex box, source box and preview together so they cannot disagree.
        /// </summary>
        private void SetColorValues(int alpha, int red, int green, int blue)
        {
            if (!IsColorUiReady())
                return;

            alpha = ClampToByte(alpha);
            red = ClampToByte(red);
            green = ClampToByte(green);
            blue = ClampToByte(blue);

            // Must be set before the first slider write, since each assignment raises ValueChanged
            // or TextChanged synchronously.
            _isUpdatingColorUi = true;

            try
            {
                ColorAlphaSlider.Value = alpha;
                ColorRedSlider.Value = red;
                ColorGreenSlider.Value = green;
                ColorBlueSlider.Value = blue;

                ColorAlphaTextBox.Text = alpha.ToString();
                ColorRedTextBox.Text = red.ToString();
                ColorGreenTextBox.Text = green.ToString();
                ColorBlueTextBox.Text = blue.ToString();

                string engineColor = BuildEngineColorCode(
                    alpha,
                    red,
                    green,
                    blue);

                ColorHexTextBox.Text = engineColor;
                SourceTextBox.Text = engineColor;

                ColorPreviewRectangle.Fill =
                    new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(
                            (byte)alpha,
                            (byte)red,
                            (byte)green,
                            (byte)blue));
            }
            finally
            {
                // Reset in finally so a throwing setter cannot leave every color handler
                // permanently disabled.
                _isUpdatingColorUi = false;
            }
        }

        /// <summary>
        /// Slider values are doubles. NaN maps to 0, and Math.Round's default to-even rounding
        /// turns 127.5 into 128 and 128.5 into 128.
        /// </summary>
        private int ClampToByte(double value)
        {
            if (double.IsNaN(value))
                return 0;

            if (value < 0)
                return 0;

            if (value > 255)
                return 255;

            return (int)Math.Round(value);
        }

        private int ClampToByte(int value)
        {
            if (value < 0)
                return 0;

            if (value > 255)
                return 255;

            return value;
        }

        /// <summary>
        /// Parses with the current culture, so "12.5" or "0x10" fail and give the fallback. Valid
        /// numbers are clamped, e.g. "-4" gives 0.
        /// </summary>
        private int ParseByteText(string text, int fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
                return fallback;

            int parsed;

            if (!int.TryParse(text.Trim(), out parsed))
                return fallback;

            return ClampToByte(parsed);
        }

        /// <summary>
        /// Produces lowercase two-digit hex in alpha, red, green, blue order, e.g. (128, 255, 0, 0)
        /// gives "#80ff0000".
        /// </summary>
        private string BuildEngineColorCode(int alpha, int red, int green, int blue)
        {
            return
                "#" +
                ClampToByte(alpha).ToString("x2", System.Globalization.CultureInfo.InvariantCulture) +
                ClampToByte(red).ToString("x2", System.Globalization.CultureInfo.InvariantCulture) +
                ClampToByte(green).ToString("x2", System.Globalization.CultureInfo.InvariantCulture) +
                ClampToByte(blue).ToString("x2", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Used for the stored source and for picker results. Blank or wrong-length input becomes
        /// opaque black, and 6 digits gain an "ff" alpha, e.g. "#00FF00" gives "#ff00ff00". Only
        /// the length is checked here, not whether the characters are hex digits.
        /// </summary>
        private string NormalizeEngineColorCode(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return "#ff000000";

            string value = input.Trim();

            if (value.StartsWith("#"))
                value = value.Substring(1);

            value = value.Trim();

            if (value.Length == 6)
                value = "ff" + value;

            if (value.Length != 8)
                return "#ff000000";

            return "#" + value.ToLowerInvariant();
        }

        /// <summary>
        /// Outputs default to opaque black, then a leading "#" is removed and 6 digits gain alpha
        /// ff. Each pair is parsed as hex, and the &amp;&amp; chain stops at the first failing
        /// pair. On failure the outputs may be partly overwritten, so the callers here use them
        /// only when the result is true. Example: "#80ff0000" gives 128, 255, 0, 0.
        /// </summary>
        private bool TryParseEngineColor(
            string color,
            out int alpha,
            out int red,
            out int green,
            out int blue)
        {
            alpha = 255;
            red = 0;
            green = 0;
            blue = 0;

            if (string.IsNullOrWhiteSpace(color))
                return false;

            string value = color.Trim();

            if (value.StartsWith("#"))
                value = value.Substring(1);

            if (value.Length == 6)
                value = "ff" + value;

            if (value.Length != 8)
                return false;

            bool ok =
                int.TryParse(
                    value.Substring(0, 2),
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out alpha) &&
                int.TryParse(
                    value.Substring(2, 2),
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out red) &&
                int.TryParse(
                    value.Substring(4, 2),
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out green) &&
                int.TryParse(
                    value.Substring(6, 2),
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out blue);

            alpha = ClampToByte(alpha);
            red = ClampToByte(red);
            green = ClampToByte(green);
            blue = ClampToByte(blue);

            return ok;
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // For color, the source comes from the box SetColorValues keeps in sync, normalized so
            // it is never blank. Other types are only trimmed, so the empty-source check below can
            // reject them.
            string source =
                _selectedType == "color"
                    ? NormalizeEngineColorCode(SourceTextBox.Text)
                    : SourceTextBox.Text.Trim();

            // The name is derived before validation because GetFinalName may fall back to text
            // taken from the source.
            string name = GetFinalName(source);

            if (string.IsNullOrWhiteSpace(name))
            {
                AppMessageBox.Show(
                    "KJ adı boş olamaz.",
                    "Uyarı");

                return;
            }

            if (string.IsNullOrWhiteSpace(source))
            {
                AppMessageBox.Show(
                    "Kaynak bilgisi boş olamaz.",
                    "Uyarı");

                return;
            }

            // Every item starts on channel 1, layer 100, not looping. Text carries the source only
            // for the text type, and BackgroundColor carries it only for color, otherwise opaque
            // black.
            CreatedItem = new KjItem
            {
                Type = _selectedType,
                Name = name,
                Source = source,
                Channel = 1,
                Layer = 100,
                IsLoop = false,
                Text =
                    _selectedType == "text"
                        ? source
                        : "",
                BackgroundColor =
                    _selectedType == "color"
                        ? source
                        : "#ff000000"
            };

            // File-based items use the file itself as their thumbnail path.
            if (_selectedType == "video" || _selectedType == "image")
                CreatedItem.ThumbnailPath = source;

            // A true DialogResult makes ShowDialog return true to the opener, which can then read
            // CreatedItem.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // CreatedItem stays null here, so a false result never comes with a half-built item.
            DialogResult = false;
            Close();
        }
    }
}
