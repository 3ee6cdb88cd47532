using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanviTec.App.Core.Remote;

/// <summary>
/// Sunucu süreci ile web arayüzü arasındaki özel kanal.
///
/// Tel: tek satır JSON. İstek <c>{id,kullanici,ip,komut,args}</c>, yanıt
/// <c>{id,ok,veri}</c> veya <c>{id,ok:false,hata}</c>.
/// </summary>
public static class ControlProtocol
{
    /// <summary>Bir satırın en büyük uzunluğu (8 MB).</summary>
    public const int MaxLineLength = 8 * 1024 * 1024;

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    /// <summary>
    /// Veri klasörüne özel boru adı; aynı makinedeki her örnek kendi
    /// veri klasörüne göre ayrı bir kanal kullanır.
    /// </summary>
    public static string PipeNameFor(string dataRoot)
    {
        // The path is normalised and lower-cased so different spellings of the same folder give
        // the same pipe name.
        var key = Path.GetFullPath(dataRoot).TrimEnd('\\', '/').ToLowerInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        // The first 6 hash bytes become 12 hex characters, keeping the name short while separating
        // instances.
        return "LanviTec.Kontrol." + Convert.ToHexString(hash, 0, 6);
    }
}

public sealed class ControlRequest
{
    public long Id { get; set; }
    public string Kullanici { get; set; } = "";
    /// <summary>İstemci adresi.</summary>
    public string Ip { get; set; } = "";
    public string Komut { get; set; } = "";
    public JsonObject? Args { get; set; }
}

public sealed class ControlResponse
{
    public long Id { get; set; }
    public bool Ok { get; set; }
    public JsonNode? Veri { get; set; }
    public string? Hata { get; set; }

    /// <summary>
    /// Payloads are serialised with the same camelCase options as the wire lines; a null payload
    /// leaves Veri null.
    /// </summary>
    public static ControlResponse Basarili(long id, object? veri = null) => new()
    {
        Id = id,
        Ok = true,
        Veri = veri is null ? null : JsonSerializer.SerializeToNode(veri, ControlProtocol.Json),
    };

    public static ControlResponse Hatali(long id, string hata) => new()
    {
        Id = id,
        Ok = false,
        Hata = hata,
    };
}
