namespace LanviTec.Server.Guvenlik;

/// <summary>WebSocket istekleri için köken denetimi ve CSP kaynağı yardımcıları; HTTP/2 üzerinden
/// (extended CONNECT) kurulan WebSocket isteklerini de tanır.</summary>
public static class WebSocketKapisi
{
    /// <summary>
    /// GET covers HTTP/1.1 upgrades and CONNECT covers HTTP/2 extended CONNECT.
    /// </summary>
    public static readonly string[] Yontemler = ["GET", "CONNECT"];

    /// <summary>İstek HTTP/2 extended CONNECT ile kurulan bir WebSocket isteği mi.</summary>
    public static bool Http2WebSocket(HttpContext c)
    {
        if (HttpMethods.IsConnect(c.Request.Method))
        {
            var ext = c.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpExtendedConnectFeature>();
            if (ext is not null && ext.IsExtendedConnect)
                return string.Equals(ext.Protocol, "websocket", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// A missing Origin is refused here because bosKabul is false.
    /// </summary>
    public static bool AyniSitedenHttp2WebSocket(HttpContext c) => Http2WebSocket(c) && AyniKoken(c.Request.Headers.Origin, c.Request.Host.Value, false);

    /// <summary>CSP connect-src için host başlığından ws/wss kaynağı üretir. Host izin verilmeyen bir karakter
    /// içeriyorsa kaynak hiç yazılmaz.</summary>
    public static string CspKaynagi(bool https, string? host)
    {
        // An empty result means no source is added, since callers append the returned text
        // directly.
        if (string.IsNullOrEmpty(host) || host.Length > 255) return "";
        foreach (var ch in host)
            if (!char.IsAsciiLetterOrDigit(ch) && ch is not ('-' or '.' or ':' or '[' or ']')) return "";
        return " " + (https ? "wss://" : "ws://") + host;
    }

    public static bool AyniKoken(string? origin, string host, bool bosKabul)
    {
        // bosKabul decides the outcome when Origin is absent.
        if (string.IsNullOrWhiteSpace(origin)) return bosKabul;
        if (string.IsNullOrWhiteSpace(host)) return false;
        // Origin "scheme://host[:port]" biçimindedir (RFC 6454); yetki kısmı Host başlığıyla karşılaştırılır.
        if (Uri.TryCreate(origin, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            return string.Equals(uri.Authority, host, StringComparison.OrdinalIgnoreCase);
        return false;
    }
}
