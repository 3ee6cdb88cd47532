/*
 * Defines the line-based wire format shared by the control pipe server and its clients: one
 * camelCase JSON object per line, a request with an Id and a command, and a response that echoes
 * the Id with either data or an error text.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanviTec.App.Core.Remote;

/// <summary>Servisle istemci arasındaki JSON-satır protokolü.</summary>
public static class ControlProtocol
{
    /// <summary>
    /// Limit of 8 MiB for one request line; ControlPipeServer ends the session when a line is
    /// longer.
    /// </summary>
    public const int MaxLineLength = 8 * 1024 * 1024;

    /// <summary>Veri yolundan pipe adı.</summary>
    public static string PipeNameFor(string dataRoot)
    {
        // Using the full path, trimming trailing separators and lower-casing maps different
        // spellings of one folder to the same pipe name.
        var normalized = System.IO.Path.GetFullPath(dataRoot).TrimEnd('\\', '/').ToLowerInvariant();
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalized));
        // The first 6 bytes of the SHA-256 become 12 upper-case hex characters after the fixed
        // prefix.
        return "LanviTec.Kontrol." + Convert.ToHexString(hash.AsSpan(0, 6));
    }

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };
}

public sealed class ControlRequest
{
    public long Id { get; set; }
    public string Komut { get; set; } = "";
    public string Kullanici { get; set; } = "";
    public string Ip { get; set; } = "";
    public JsonObject? Args { get; set; }
}

public sealed class ControlResponse
{
    public long Id { get; set; }
    public bool Ok { get; set; }
    public JsonNode? Veri { get; set; }
    public string? Hata { get; set; }

    /// <summary>
    /// The payload is serialized with the same camelCase options, so nested property names match
    /// the rest of the message.
    /// </summary>
    public static ControlResponse Basarili(long id, object? veri = null) => new()
    {
        Id = id,
        Ok = true,
        Veri = veri == null ? null : JsonSerializer.SerializeToNode(veri, ControlProtocol.Json),
    };

    public static ControlResponse Hatali(long id, string hata) => new()
    {
        Id = id,
        Ok = false,
        Hata = hata,
    };
}
