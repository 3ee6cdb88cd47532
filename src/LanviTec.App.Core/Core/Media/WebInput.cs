namespace LanviTec.App.Core.Media;

/// <summary>WEB girişi: motorun tarayıcı katmanında açılan web sayfası.</summary>
public static class WebInput
{
    /// <summary>Motor adı düz bir http(s) sayfa adresiyse (HLS akışı ya da yt:/stream:/vod: önekli
    /// kaynak değilse) öğe bir web sayfasıdır.</summary>
    public static bool IsWebItem(string? engineName)
    {
        var s = (engineName ?? "").Trim();
        return (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
               && !YouTubeLive.IsHls(s);
    }
}
