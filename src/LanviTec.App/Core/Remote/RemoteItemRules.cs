/*
 * Validation helpers for items that arrive from remote lists and imports. They cover allowed
 * source and media type names, DeckLink device numbers, live stream URIs, and file paths that must
 * resolve under one of the configured roots. Every public check trims its input and treats null as
 * empty. Path parsing errors are caught and reported as a failed check.
 */
using System.Globalization;

namespace LanviTec.App.Core.Remote;

/// <summary>
/// Uzak liste ve içe aktarma öğeleri için doğrulama kuralları.
/// </summary>
public static class RemoteItemRules
{
    /// <summary>
    /// The empty string is included, so a blank or missing source type passes IsAllowedSourceType.
    /// </summary>
    public static readonly IReadOnlyCollection<string> SourceTypes = ["", "file", "decklink", "ndi"];

    /// <summary>
    /// Ordinal set, so lookups are case-sensitive; the empty string is a member.
    /// </summary>
    public static readonly IReadOnlySet<string> MediaKjTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "", "color", "text", "sablon", "image", "video", "web_page", "stream",
        "ndi", "camera", "live_logo", "news_ticker", "normal_logo", "ad_logo"
    };

    public static bool IsAllowedSourceType(string? sourceType) =>
        SourceTypes.Contains((sourceType ?? "").Trim().ToLowerInvariant());

    /// <summary>
    /// A leading double backslash or double forward slash both count, so \\srv\share and
    /// //srv/share are both treated as UNC.
    /// </summary>
    public static bool IsUncPath(string? path)
    {
        var value = (path ?? "").Trim();
        return value.StartsWith(@"\\", StringComparison.Ordinal) ||
               value.StartsWith("//", StringComparison.Ordinal);
    }

    /// <summary>
    /// Only invariant-culture integers from 1 to 16 pass; "0", "17" and "1.5" fail. device still
    /// holds the parsed number when only the range check fails.
    /// </summary>
    public static bool TryParseDecklinkDevice(string? text, out int device) =>
        int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out device) &&
        device is >= 1 and <= 16;

    /// <summary>
    /// Double quotes, backslashes and control characters anywhere in the value make it unsafe.
    /// </summary>
    static bool HasUnsafeChars(string value) =>
        value.Any(c => c is '"' or '\\' || char.IsControl(c));

    public static bool IsSafeLiveUri(string? uri)
    {
        var value = (uri ?? "").Trim();
        if (value.Length == 0 || value.Length > 2000 || HasUnsafeChars(value))
            return false;
        string[] okPrefixes = ["ndi://", "omt:", "srt://", "rtmp://", "rtmps://", "udp://", "rtsp://"];
        // Streaming schemes pass on their prefix alone, compared case-insensitively. Plain http or
        // https passes only if ".m3u8" appears somewhere in it, so an https address ending in .mp4
        // fails.
        if (okPrefixes.Any(p => value.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            return true;
        return (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) &&
               value.Contains(".m3u8", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Dosya yolunun izin verilen köklerden biri altında olduğunu doğrular
    /// (UNC ile UNC, yerel ile yerel).
    /// </summary>
    public static bool IsUnderRoots(string? path, IEnumerable<string?> roots, out string fullPath, out string root)
    {
        fullPath = "";
        root = "";
        var value = (path ?? "").Trim();
        // Refuses values over 1000 characters, control characters and quotes. Relative paths are
        // refused before GetFullPath, so the result never depends on the current directory.
        if (value.Length == 0 || value.Length > 1000 || value.Any(char.IsControl) || value.IndexOf('"') >= 0)
            return false;
        if (!Path.IsPathFullyQualified(value))
            return false;
        try
        {
            fullPath = Path.GetFullPath(value);
        }
        catch
        {
            return false;
        }

        // UNC paths are compared only with UNC roots and local paths only with local roots; blank,
        // relative or unparseable roots are skipped.
        var unc = IsUncPath(fullPath);
        foreach (var raw in roots)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var candidate = raw.Trim();
            if (!Path.IsPathFullyQualified(candidate)) continue;
            string normalized;
            try { normalized = Path.GetFullPath(candidate); }
            catch { continue; }
            if (!unc.Equals(IsUncPath(normalized)))
                continue;
            // The added separator makes the match cover whole directories only, ignoring case.
            // Root C:\Media accepts C:\Media\a.mp4 but not C:\MediaOld\a.mp4, and the root path
            // itself fails.
            var prefix = normalized.EndsWith(Path.DirectorySeparatorChar) ? normalized : normalized + Path.DirectorySeparatorChar;
            if (fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // The first matching root wins and is returned in its normalized form.
                root = normalized;
                return true;
            }
        }
        // fullPath is cleared on failure, so a rejected input returns no resolved path.
        fullPath = "";
        return false;
    }
}
