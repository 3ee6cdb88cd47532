// Stand-in for Selvabex.Arayuz, the maker's UI library shared by its products, which can't be had.
// It holds only what the playout calls: the product identity, the splash screen, the AvalonDock
// texts in the interface language, the licence card and the shared texts (Turkish, English, German).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selvabex.Lisanslama;

namespace Selvabex.Arayuz;

/// <summary>Ürünün kimliği: kod, görünen ad, vurgu rengi, simge, sürüm ve etkin arayüz dili.</summary>
public sealed record UrunKimligi(string Kod, string Ad, string Renk, string Simge, string Surum, Func<string> Dil)
{
    public static UrunKimligi? Aktif { get; set; }
}

/// <summary>Ortak arayüz metinleri; etkin ürünün diline göre.</summary>
public static class OrtakMetin
{
    private static readonly Dictionary<string, string[]> Metinler = new()
    {
        ["ls_degistir"] = new[] { "Anahtarı değiştir", "Change key", "Schlüssel ändern" },
        ["lisans_denetimi"] = new[] { "Lisans denetleniyor…", "Checking the licence…", "Lizenz wird geprüft…" },
        ["aciliyor"] = new[] { "Açılıyor…", "Starting…", "Wird gestartet…" },
        ["hazir"] = new[] { "Hazır", "Ready", "Bereit" },
        ["dock_gizle"] = new[] { "Gizle", "Hide", "Ausblenden" },
        ["ls_lisansli"] = new[] { "Lisanslı", "Licensed", "Lizenziert" },
        ["ls_deneme"] = new[] { "Deneme sürümü: {0} gün kaldı", "Trial: {0} days left", "Testversion: noch {0} Tage" },
        ["ls_deneme_bitti"] = new[] { "Deneme kullanılamıyor", "Trial unavailable", "Testversion nicht verfügbar" },
        ["ls_sahip"] = new[] { "Sahibi", "Owner", "Inhaber" },
        ["ls_anahtar"] = new[] { "Anahtar", "Key", "Schlüssel" },
        ["ls_bitis"] = new[] { "Lisans bitişi", "Licence ends", "Lizenz endet" },
        ["ls_suresiz"] = new[] { "Süresiz", "Perpetual", "Unbefristet" },
        ["ls_guncelleme"] = new[] { "Güncellemeler", "Updates", "Updates" },
        ["ls_guncelleme_yok"] = new[] { "Hakkı yok", "Not included", "Nicht enthalten" },
        ["ls_belirtec"] = new[] { "Doğrulama geçerli", "Verified until", "Bestätigt bis" },
        ["ls_bilgisayar"] = new[] { "Bilgisayar", "Computer", "Computer" },
    };

    public static string T(string anahtar)
    {
        int i = (UrunKimligi.Aktif?.Dil() ?? "tr") switch { "en" => 1, "de" => 2, _ => 0 };
        return Metinler.TryGetValue(anahtar, out var m) ? m[i] : anahtar;
    }
}

/// <summary>AvalonDock'un kendi metinlerini arayüz diline çevirir.</summary>
public static class AvalonDockTurkce
{
    public static void Install() => AvalonDock.Properties.Resources.Anchorable_Hide = OrtakMetin.T("dock_gizle");
}

/// <summary>Açılış ekranı: ürün adı, sürüm, ilerleme ve o anki adım; ana pencere hazır olunca kapanır.</summary>
public static class AcilisEkrani
{
    private static Window? _pencere;
    private static ProgressBar? _ilerleme;
    private static TextBlock? _adim;

    public static void Ac()
    {
        if (_pencere != null) return;
        var u = UrunKimligi.Aktif;
        var renk = new SolidColorBrush((Color)ColorConverter.ConvertFromString(u?.Renk ?? "#FFFFFF"));
        _ilerleme = new ProgressBar { Height = 4, Margin = new Thickness(0, 24, 0, 8), Foreground = renk, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        _adim = new TextBlock { Text = OrtakMetin.T("aciliyor"), Foreground = Brushes.Gray };
        _pencere = new Window
        {
            Width = 460, Height = 220, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, Background = new SolidColorBrush(Color.FromRgb(20, 20, 20)),
            Title = u?.Ad ?? "",
            Content = new StackPanel
            {
                Margin = new Thickness(32), VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = u?.Ad ?? "", FontSize = 28, FontWeight = FontWeights.Bold, Foreground = renk },
                    new TextBlock { Text = u?.Surum ?? "", Foreground = Brushes.Gray },
                    _ilerleme, _adim,
                },
            },
        };
        _pencere.Show();
    }

    public static void Adim(int yuzde, string anahtar)
    {
        if (_pencere == null) return;
        _ilerleme!.Value = yuzde;
        _adim!.Text = OrtakMetin.T(anahtar);
    }

    /// <summary>Ana pencere açıldı: açılış ekranı onun kapanışında da kapanır.</summary>
    public static void AnaPencere(Window pencere) => pencere.Closed += (_, _) => Bitir();

    /// <summary>Program hazır: son adımı kısa gösterip kapanır.</summary>
    public static async Task HazirAsync()
    {
        Adim(100, "hazir");
        await Task.Delay(300);
        Bitir();
    }

    public static void Bitir()
    {
        _pencere?.Close();
        _pencere = null;
    }
}

/// <summary>Lisans kartında gösterilenler.</summary>
public sealed record LisansGorunumu(
    LisansDurumu Durum, string EngelMetni, int DenemeKalanGun, string Sahip, string Anahtar, DateTime? LisansBitis,
    DateTime? GuncellemeBitis, bool GuncellemeHakkiVar, DateTime? BelirtecBitis, string BilgisayarAdi,
    IReadOnlyList<(string Ad, string Deger)> Ekler);

/// <summary>Lisans durumunun özeti: durum satırı ve lisansın bilgileri.</summary>
public sealed class LisansKarti : Border
{
    private readonly StackPanel _icerik = new();

    public LisansKarti()
    {
        Child = _icerik;
        Padding = new Thickness(14);
        CornerRadius = new CornerRadius(6);
        Background = new SolidColorBrush(Color.FromRgb(36, 36, 36));
    }

    public void Yenile(LisansGorunumu g)
    {
        _icerik.Children.Clear();
        var (metin, renk) = g.Durum switch
        {
            LisansDurumu.Lisansli => (OrtakMetin.T("ls_lisansli"), Color.FromRgb(4, 191, 106)),
            LisansDurumu.Deneme => (string.Format(OrtakMetin.T("ls_deneme"), g.DenemeKalanGun), Color.FromRgb(216, 149, 73)),
            _ => (OrtakMetin.T("ls_deneme_bitti"), Color.FromRgb(255, 107, 107)),
        };
        _icerik.Children.Add(new TextBlock { Text = metin, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(renk) });
        if (g.Durum == LisansDurumu.DenemeBitti)
            _icerik.Children.Add(new TextBlock { Text = g.EngelMetni, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        if (g.Durum == LisansDurumu.Lisansli)
        {
            Satir("ls_sahip", g.Sahip);
            Satir("ls_anahtar", g.Anahtar);
            Satir("ls_bitis", g.LisansBitis?.ToString("dd.MM.yyyy") ?? OrtakMetin.T("ls_suresiz"));
            Satir("ls_guncelleme", !g.GuncellemeHakkiVar ? OrtakMetin.T("ls_guncelleme_yok") : g.GuncellemeBitis?.ToString("dd.MM.yyyy") ?? OrtakMetin.T("ls_suresiz"));
            Satir("ls_belirtec", g.BelirtecBitis?.ToString("dd.MM.yyyy HH:mm") ?? "");
        }
        Satir("ls_bilgisayar", g.BilgisayarAdi);
        foreach (var (ad, deger) in g.Ekler) Satir(ad, deger);
    }

    private void Satir(string anahtar, string deger)
    {
        var s = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        s.Children.Add(new TextBlock { Text = OrtakMetin.T(anahtar), Width = 150, Opacity = 0.7 });
        s.Children.Add(new TextBlock { Text = deger, TextWrapping = TextWrapping.Wrap });
        _icerik.Children.Add(s);
    }
}
