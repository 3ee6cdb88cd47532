using System.Globalization;
using System.Text.RegularExpressions;

namespace LanviTec.App.Core.Streaming;

/// <summary>
/// Yayın platformunun HLS listesinin taze olup olmadığını denetimler arasında izler: son parça
/// değişiyorsa yayın akıyordur; hedef parça süresinin üç katından uzun süre aynı kalırsa bayattır.
/// </summary>
public sealed class HlsFreshnessTracker
{
    string? _lastSegment;
    DateTime _lastChangeUtc;

    /// <summary>Yeni yayında geçmiş unutulur; ilk liste yeniden başlangıç sayılır.</summary>
    public void Reset() => _lastSegment = null;

    /// <summary>Listeyi değerlendirir; bayatsa ya da liste kullanılamazsa nedeniyle false.</summary>
    public (bool Fresh, string Reason) Check(string playlist, DateTime nowUtc)
    {
        var lines = (playlist ?? "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0 || lines[0] != "#EXTM3U")
            return (false, "HLS listesi okunamadı");
        if (lines.Contains("#EXT-X-ENDLIST"))
            return (false, "yayın bitmiş (HLS listesi kapanmış)");
        var segments = lines.Where(l => !l.StartsWith('#')).ToList();
        if (segments.Count == 0)
            return (false, "HLS listesinde parça yok");

        // The sequence number is part of the key, so a list that reuses segment names still counts
        // as moving when its window slides.
        long seq = Value(lines, "#EXT-X-MEDIA-SEQUENCE:") is { } s ? (long)s : 0;
        var key = (seq + segments.Count - 1).ToString(CultureInfo.InvariantCulture) + "|" + segments[^1];
        if (key != _lastSegment)
        {
            _lastSegment = key;
            _lastChangeUtc = nowUtc;
            return (true, "");
        }
        var limit = 3 * (Value(lines, "#EXT-X-TARGETDURATION:") ?? 10);
        var still = (nowUtc - _lastChangeUtc).TotalSeconds;
        return still > limit
            ? (false, $"HLS listesinin son parçası {still:0} sn'dir değişmedi")
            : (true, "");
    }

    static double? Value(string[] lines, string tag)
    {
        var line = lines.FirstOrDefault(l => l.StartsWith(tag, StringComparison.Ordinal));
        return line != null && double.TryParse(line[tag.Length..], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }
}
