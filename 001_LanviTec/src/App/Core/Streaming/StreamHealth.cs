using System.Text.RegularExpressions;

namespace LanviTec.App.Core.Streaming;

/// <summary>Yayın hedefi yardımcıları: günlüğe yazılan adreslerde yayın anahtarı ve parolalar gizlenir.</summary>
public static class StreamHealth
{
    /// <summary>Kullanıcı bilgisi, sorgu değerleri ve RTMP'de uygulama yolundan sonraki anahtar "***" olur:
    /// rtmp://a.rtmp.youtube.com/live2/ANAHTAR → rtmp://a.rtmp.youtube.com/live2/***.</summary>
    public static string MaskUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return "";
        var m = Regex.Match(url, @"^([a-z][a-z0-9+.-]*://)([^@/?#]*@)?([^/?#]*)([^?#]*)(\?[^#]*)?(#.*)?$", RegexOptions.IgnoreCase);
        if (!m.Success) return url;
        var path = m.Groups[4].Value;
        if (m.Groups[1].Value.StartsWith("rtmp", StringComparison.OrdinalIgnoreCase))
        {
            // rtmp://sunucu/uygulama/anahtar: ilk bölümden sonrası anahtardır.
            var second = path.Length > 1 ? path.IndexOf('/', 1) : -1;
            if (second >= 0 && second < path.Length - 1) path = path[..(second + 1)] + "***";
        }
        var query = Regex.Replace(m.Groups[5].Value, @"([?&][^=&]*=)[^&]*", "$1***");
        return m.Groups[1].Value + (m.Groups[2].Success ? "***@" : "") + m.Groups[3].Value + path + query + m.Groups[6].Value;
    }
}
