using System.Text;
using System.Text.RegularExpressions;

namespace LanviTec.App.Core.Engine;

public static class Amcp
{
    public static string SanitizeCommand(string command)
    {
        if (string.IsNullOrEmpty(command)) return "";
        // Fast path: with no CR, LF or NUL present, only trimming is needed and no new strings are
        // built.
        if (command.IndexOf('\r') < 0 && command.IndexOf('\n') < 0 && command.IndexOf('\0') < 0)
            return command.Trim();
        // Each line break becomes a space, so one command can never be split into two protocol
        // lines.
        return command.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace("\0", "").Trim();
    }

    public static string EscapeQuoted(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Line breaks and NUL are removed before escaping; backslashes are escaped before quotes
        // so the added backslashes are not doubled.
        return value
            .Replace("\r", "")
            .Replace("\n", "")
            .Replace("\0", "")
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"");
    }

    public static string Quote(string value) => "\"" + EscapeQuoted(value) + "\"";

    public static bool IsSuccess(string response)
    {
        if (string.IsNullOrWhiteSpace(response)) return false;
        var first = response.TrimStart();
        // Only the 200, 201 and 202 codes count as success; the code is read from the start of the
        // trimmed response.
        return first.StartsWith("200", StringComparison.Ordinal) ||
               first.StartsWith("201", StringComparison.Ordinal) ||
               first.StartsWith("202", StringComparison.Ordinal);
    }

    public static string MaskSecrets(string command)
    {
        if (string.IsNullOrEmpty(command)) return "";
        // Every URL with these schemes is passed to MaskUrl, so stream keys do not reach the logs.
        return Regex.Replace(command, @"\b(?:rtmps?|srt|udp|rtsp|rtp|https?)://[^\s""]+", m => Streaming.StreamHealth.MaskUrl(m.Value), RegexOptions.IgnoreCase);
    }
}

/// <summary>
/// AMCP soket akışını satır sonu (\r\n) sınırlarıyla ayrı ayrı okur. Tek ReadAsync çağrısı
/// yarım satırı getirebildiğinden, yeniden yanıt bekleme (re-wait) gerçek yanıt yerine eksik
/// yanıta progress + OK anlamı çıkarıp istek/yanıt kaymasına neden olabiliyordu.
/// <para>Pipelining: art arda komut gönderilirse tek TCP pakedinde
/// birden fazla yanıt birleşik gelebilir — artıkları tamponda tutup bir sonraki çağrının
/// baştan okumasına bırakmak gerekir, aksi hâlde domino istek/yanıt kayması oluşur.</para>
/// </summary>
public sealed class AmcpResponseReader
{
    private readonly Stream _stream;
    private readonly byte[] _readBuffer = new byte[16 * 1024];
    private readonly StringBuilder _pending = new();
    private readonly System.Text.Decoder _decoder = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetDecoder();
    /// <summary>
    /// Leaves room beyond the byte buffer for characters the decoder carries over from a previous
    /// read.
    /// </summary>
    private readonly char[] _charBuffer = new char[16 * 1024 + 4];

    public AmcpResponseReader(Stream stream) => _stream = stream ?? throw new ArgumentNullException(nameof(stream));

    public bool HasPendingData => _pending.Length > 0;

    /// <summary>Tür değişimi sonrası yanıtların temiz başlaması için kalan tampon atılır.</summary>
    public void DiscardPending() => _pending.Clear();

    /// <summary>Tam bir AMCP yanıtı okunup döndürülür.</summary>
    public async Task<string> ReadResponseAsync(CancellationToken token)
    {
        // Önceki yanıtın art arda gelen boş satırları durum satırı gibi görünmesin diye atlanır.
        string statusLine = await ReadLineAsync(token).ConfigureAwait(false);
        int skip = 0;
        // At most 8 empty lines are skipped; after that the empty line is parsed and gives code 0.
        while (statusLine.Length == 0 && skip++ < 8)
            statusLine = await ReadLineAsync(token).ConfigureAwait(false);

        int code = ParseStatusCode(statusLine);
        // A 200 response carries many lines and ends with an empty line.
        if (code == 200)
        {
            var sb = new StringBuilder(statusLine).Append("\r\n");
            for (; ; )
            {
                var line = await ReadLineAsync(token).ConfigureAwait(false);
                if (line.Length == 0) break;
                sb.Append(line).Append("\r\n");
            }
            return sb.ToString();
        }

        // A 201 response always has exactly one data line after the status line.
        if (code == 201)
        {
            var secondLine = await ReadLineAsync(token).ConfigureAwait(false);
            return statusLine + "\r\n" + secondLine + "\r\n";
        }

        return statusLine + "\r\n";
    }

    public static int ParseStatusCode(string statusLine)
    {
        if (string.IsNullOrEmpty(statusLine) || statusLine.Length < 3) return 0;
        // Only the first three characters are read; a line that is too short or not numeric gives
        // 0.
        return int.TryParse(statusLine.AsSpan(0, 3), out var code) ? code : 0;
    }

    private async Task<string> ReadLineAsync(CancellationToken token)
    {
        for (; ; )
        {
            int sep = IndexOfCrLf(_pending);
            if (sep >= 0)
            {
                string line = _pending.ToString(0, sep);
                // The CRLF is dropped too, while later bytes stay in the buffer for the next
                // response.
                _pending.Remove(0, sep + 2);
                return line;
            }

            int read = await _stream.ReadAsync(_readBuffer.AsMemory(0, _readBuffer.Length), token).ConfigureAwait(false);
            // Zero bytes means the peer closed the connection; an exception keeps callers from
            // waiting on a dead socket.
            if (read <= 0)
                throw new IOException("Yayın motoru bağlantısı sunucu tarafından kapatıldı.");

            // The stateful decoder keeps a multi-byte UTF-8 character that is split across reads
            // intact.
            int chars = _decoder.GetChars(_readBuffer, 0, read, _charBuffer, 0);
            _pending.Append(_charBuffer, 0, chars);
        }
    }

    // StringBuilder indeksli erişimiyle "\r\n" için tek geçişlik, ayırmasız bir arama.
    private static int IndexOfCrLf(StringBuilder sb)
    {
        for (int i = 0; i < sb.Length - 1; i++)
        {
            if (sb[i] == '\r' && sb[i + 1] == '\n') return i;
        }
        return -1;
    }
}
