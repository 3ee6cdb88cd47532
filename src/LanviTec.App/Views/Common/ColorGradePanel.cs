/*
 * Builds a colour grading editor from slider rows, a LUT picker and a chroma key section, and
 * converts between those controls and a ColorGradeValues object. SetValues pushes a value set into
 * the controls while _updating is held true. GetValues reads the controls back into a new object.
 * The LUT combo, chroma check box and radio buttons call OnChanged when the user edits them. The
 * LUT list comes from ColorGrade.LutDirectory and is rebuilt at construction, when the drop-down
 * opens, when SetValues runs and after a file is browsed in.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using LanviTec.App.Core;
using LanviTec.App.Core.Dil;
using LanviTec.App.Core.Media;
using MessageBox = System.Windows.MessageBox;

namespace LanviTec.App.Views.Common;

/// <summary>Renk düzenleme paneli — ColorGrade ayarlarını tüm ekranlarda aynı şekilde
/// düzenlemek için: parlaklık / kontrast / gama / doygunluk / ton / sıcaklık / renk tonu
/// + LUT (profil dosyası) + yeşil/mavi perde (kromakey) ayarı.</summary>
public sealed class ColorGradePanel : SliderPanel
{
    private readonly ComboBox _lutCombo = new() { Height = 28, Margin = new Thickness(0, 0, 6, 0) };
    private readonly CheckBox _chromaCheck = new() { Content = "Chroma key (arka planı sil)", Margin = new Thickness(0, 10, 0, 6) };
    private readonly RadioButton _chromaGreen = new() { Content = "Yeşil perde", GroupName = "", IsChecked = true, Margin = new Thickness(0, 0, 16, 0) };
    private readonly RadioButton _chromaBlue = new() { Content = "Mavi perde" };
    private readonly StackPanel _chromaSection = new();
    private readonly StackPanel _chromaBody = new();

    /// <summary>Chroma key bölümünü gizle/göster.</summary>
    public bool ShowChroma
    {
        // Only Visible reads as true, so a section set to Hidden elsewhere would report false; the
        // setter itself only uses Visible or Collapsed.
        get => _chromaSection.Visibility == Visibility.Visible;
        set => _chromaSection.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public ColorGradePanel()
    {
        // WPF groups radio buttons by GroupName within the same root, so a fixed name would link
        // the green/blue choice of two panels on one window; a per-instance GUID (format "N", no
        // dashes) keeps each panel's pair separate.
        var groupChroma = "chroma-" + Guid.NewGuid().ToString("N");
        _chromaGreen.GroupName = groupChroma;
        _chromaBlue.GroupName = groupChroma;

        var stack = new StackPanel { Margin = new Thickness(0, 2, 0, 4) };

        stack.Children.Add(Header("Görüntü"));
        stack.Children.Add(SliderRow("brightness", "Parlaklık", -100, 100, 0, "{0:+0;-0;0}"));
        stack.Children.Add(SliderRow("contrast", "Kontrast", -100, 100, 0, "{0:+0;-0;0}"));
        stack.Children.Add(SliderRow("gamma", "Gama", -100, 100, 0, "{0:+0;-0;0}"));
        stack.Children.Add(SliderRow("saturation", "Doygunluk", -100, 100, 0, "{0:+0;-0;0}"));

        stack.Children.Add(Header("Renk"));
        stack.Children.Add(SliderRow("hue", "Ton", -180, 180, 0, "{0:+0;-0;0}°"));
        stack.Children.Add(SliderRow("temperature", "Sıcaklık", -100, 100, 0, "{0:+0;-0;0}"));
        stack.Children.Add(SliderRow("tint", "Renk tonu", -100, 100, 0, "{0:+0;-0;0}"));

        stack.Children.Add(Header("LUT (renk profili)"));
        var lutRow = new DockPanel { Margin = new Thickness(0, 2, 0, 4) };
        var browse = new Button { Content = "Dosya…", Width = 70, Height = 28, ToolTip = ".cube LUT dosyası seç (LUT klasörüne kopyalanır)" };
        browse.Click += (_, _) => BrowseLut();
        DockPanel.SetDock(browse, Dock.Right);
        lutRow.Children.Add(browse);
        lutRow.Children.Add(_lutCombo);
        stack.Children.Add(lutRow);
        // LUT strength runs 0–100 and defaults to 100, shown with a leading percent sign, e.g.
        // "%75".
        stack.Children.Add(SliderRow("lutStrength", "Yoğunluk", 0, 100, 100, "%{0:0}"));

        // LUT listesi program boyunca değişebilir: açılışta + açılır listeyi açınca yenile.
        _lutCombo.SelectionChanged += (_, _) => OnChanged();
        // Passing the current path keeps the user's selection when files have been added or
        // removed since the last refresh.
        _lutCombo.DropDownOpened += (_, _) => RefreshLutList(SelectedLut);

        _chromaSection.Children.Add(Header("Chroma key"));
        _chromaSection.Children.Add(_chromaCheck);
        var chromaRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 0, 0, 6) };
        chromaRow.Children.Add(_chromaGreen);
        chromaRow.Children.Add(_chromaBlue);
        _chromaBody.Children.Add(chromaRow);
        _chromaBody.Children.Add(SliderRow("chromaTolerance", "Tolerans", 0, 100, 40, "%{0:0}"));
        _chromaBody.Children.Add(SliderRow("chromaSoftness", "Yumuşaklık", 0, 100, 20, "%{0:0}"));
        _chromaBody.Children.Add(SliderRow("chromaSpill", "Taşma bastırma", 0, 100, 50, "%{0:0}"));
        _chromaSection.Children.Add(_chromaBody);
        stack.Children.Add(_chromaSection);

        // The check box toggles the chroma body's enabled state before announcing the change.
        _chromaCheck.Checked += (_, _) => { UpdateChromaEnabled(); OnChanged(); };
        _chromaCheck.Unchecked += (_, _) => { UpdateChromaEnabled(); OnChanged(); };
        _chromaGreen.Checked += (_, _) => OnChanged();
        _chromaBlue.Checked += (_, _) => OnChanged();
        // SetResourceReference binds dynamically, so the three labels follow a later change of the
        // "TextMain" brush.
        foreach (var w in new FrameworkElement[] { _chromaCheck, _chromaGreen, _chromaBlue })
            w.SetResourceReference(Control.ForegroundProperty, "TextMain");

        var reset = new Button { Content = "Renk ayarlarını sıfırla", Height = 30, Margin = new Thickness(0, 12, 0, 0) };
        // SetValues runs with _updating set, so the reset is announced explicitly afterwards with
        // RaiseValuesChanged.
        reset.Click += (_, _) => { SetValues(new ColorGradeValues()); RaiseValuesChanged(); };
        stack.Children.Add(reset);

        Content = stack;
        // A null selection matches the "Yok" entry, whose Path is null, so the panel starts with
        // no LUT.
        RefreshLutList(null);
        UpdateChromaEnabled();
    }

    private void UpdateChromaEnabled()
    {
        // IsChecked is nullable; an indeterminate (null) state counts as off.
        _chromaBody.IsEnabled = _chromaCheck.IsChecked == true;
    }

    // ---- LUT -------------------------------------------------------------------

    private string? SelectedLut => (_lutCombo.SelectedItem as LutEntry)?.Path;

    private sealed class LutEntry
    {
        public string? Path { get; init; }
        public string Name { get; init; } = "";
        /// <summary>
        /// The combo has no display path set, so it shows each entry through ToString.
        /// </summary>
        public override string ToString() => Name;
    }

    private void RefreshLutList(string? select)
    {
        // The previous flag is saved and restored rather than cleared, because SetValues calls
        // this while already holding _updating true; resetting it to false here would end
        // SetValues' guard early.
        bool was = _updating;
        _updating = true;
        try
        {
            var items = new List<LutEntry> { new() { Path = null, Name = "Yok" } };
            try
            {
                // Files are sorted by full path, case-insensitive in the current culture; if the
                // folder cannot be read, the list holds only "Yok" plus the requested path.
                items.AddRange(Directory.EnumerateFiles(ColorGrade.LutDirectory, "*.cube")
                    .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase)
                    .Select(f => new LutEntry { Path = f, Name = Path.GetFileNameWithoutExtension(f) }));
            }
            catch { /* klasör okunamadı */ }
            // Atanmış ama klasörde olmayan LUT da listede kalsın (kaybolmasın).
            if (!string.IsNullOrWhiteSpace(select) && !items.Any(x => string.Equals(x.Path, select, StringComparison.OrdinalIgnoreCase)))
                items.Add(new LutEntry { Path = select, Name = Path.GetFileNameWithoutExtension(select) });
            _lutCombo.ItemsSource = items;
            // Paths compare case-insensitively; an unmatched or empty selection falls back to
            // items[0], the "Yok" entry. Example: select = @"C:\x\WARM.cube" matches an entry for
            // @"C:\x\warm.cube".
            _lutCombo.SelectedItem = items.FirstOrDefault(x => string.Equals(x.Path, select, StringComparison.OrdinalIgnoreCase)) ?? items[0];
        }
        finally { _updating = was; }
    }

    private void BrowseLut()
    {
        var ofd = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Ceviri.T("LUT dosyası (*.cube)|*.cube"),
            Title = Ceviri.T("LUT seç"),
        };
        // ShowDialog returns a nullable bool; cancel or close leaves the panel untouched.
        if (ofd.ShowDialog() != true) return;
        string path = ofd.FileName;
        try
        {
            // Seçilen LUT'u LUT klasörüne kopyala.
            var dest = Path.Combine(ColorGrade.LutDirectory, Path.GetFileName(ofd.FileName));
            // Picking a file already inside the LUT folder gives dest equal to the source, so the
            // copy is skipped instead of copying a file onto itself; an existing file of the same
            // name elsewhere is overwritten.
            if (!string.Equals(Path.GetFullPath(dest), Path.GetFullPath(ofd.FileName), StringComparison.OrdinalIgnoreCase))
                File.Copy(ofd.FileName, dest, overwrite: true);
            // Reached only if nothing above threw; on any failure path keeps the original location
            // chosen in the dialog.
            path = dest;
        }
        catch { /* kopya alınamadıysa yolu olduğu gibi kullan */ }
        RefreshLutList(path);
        // RefreshLutList changes the selection under _updating, so the new LUT is announced
        // explicitly here.
        RaiseValuesChanged();
    }

    // ---- API -------------------------------------------------------------------

    public void SetValues(ColorGradeValues v)
    {
        _updating = true;
        try
        {
            S("brightness", v.Brightness);
            S("contrast", v.Contrast);
            S("gamma", v.Gamma);
            S("saturation", v.Saturation);
            S("hue", v.Hue);
            S("temperature", v.Temperature);
            S("tint", v.Tint);
            S("lutStrength", v.LutStrength);
            S("chromaTolerance", v.ChromaTolerance);
            S("chromaSoftness", v.ChromaSoftness);
            S("chromaSpill", v.ChromaSpill);
            _chromaCheck.IsChecked = v.ChromaEnabled;
            // Any ChromaColor other than "blue" in any letter case, including null or empty,
            // selects green.
            _chromaBlue.IsChecked = string.Equals(v.ChromaColor, "blue", StringComparison.OrdinalIgnoreCase);
            _chromaGreen.IsChecked = _chromaBlue.IsChecked != true;
            // Rebuilding the list keeps an assigned LUT even when its file is no longer in the
            // folder.
            RefreshLutList(v.Lut);
            UpdateChromaEnabled();
        }
        finally { _updating = false; }
    }

    /// <summary>
    /// Lut is null when "Yok" is selected, and ChromaColor is always written as "blue" or "green".
    /// </summary>
    public ColorGradeValues GetValues() => new()
    {
        Brightness = V("brightness"),
        Contrast = V("contrast"),
        Gamma = V("gamma"),
        Saturation = V("saturation"),
        Hue = V("hue"),
        Temperature = V("temperature"),
        Tint = V("tint"),
        Lut = SelectedLut,
        LutStrength = V("lutStrength"),
        ChromaEnabled = _chromaCheck.IsChecked == true,
        ChromaColor = _chromaBlue.IsChecked == true ? "blue" : "green",
        ChromaTolerance = V("chromaTolerance"),
        ChromaSoftness = V("chromaSoftness"),
        ChromaSpill = V("chromaSpill"),
    };
}
