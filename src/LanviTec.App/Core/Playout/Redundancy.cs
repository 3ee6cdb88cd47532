/*
 * Pairs a main and a backup playout. It creates random nonces and pairing keys, proves the shared
 * key with HMAC, defines the JSON status message, and decides what the backup should do.
 * StatusJson and ParseStatus are the two ends of that message and use the same short keys. Decide
 * takes the main's parsed status and the backup's local state and returns one action, which
 * Describe turns into text. Decide reads no clock, so the caller passes in the time since the last
 * resync.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanviTec.App.Core.Playout;

/// <summary>Ana/yedek yayın eşlemesi: eşleştirme anahtarı ve kimlik kanıtı, durum iletisinin JSON biçimi
/// ve yedeğin ana duruma göre ne yapacağını belirleyen saf karar.</summary>
public static class Redundancy
{
    public const int ProtocolVersion = 1;
    public const int MaxLineBytes = 32 * 1024 * 1024;

    // --- kimlik ---

    public static string NewNonce() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));

    /// <summary>20 karakterlik eşleştirme anahtarı; karışabilecek karakterler (I, O, 0, 1) alfabede yok, her 5 karakterde bir tire.</summary>
    public static string NewPairingKey()
    {
        const string alfabe = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // Twenty random bytes give twenty characters, and 256 is a multiple of the 32-letter
        // alphabet, so the modulo below picks every letter equally often.
        var b = RandomNumberGenerator.GetBytes(20);
        var sb = new StringBuilder();
        for (int i = 0; i < b.Length; i++)
        {
            // Hyphens go before indices 5, 10 and 15, so a key has the shape
            // ABCDE-FGHJK-LMNPQ-RSTUV, 23 characters in all.
            if (i > 0 && i % 5 == 0) sb.Append('-');
            sb.Append(alfabe[b[i] % alfabe.Length]);
        }
        return sb.ToString();
    }

    /// <summary>Anahtarla rol ve nonce üzerinden HMAC-SHA256 kanıtı (Base64).</summary>
    public static string Proof(string key, string role, string nonce)
    {
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(NormalizeKey(key)));
        // Both sides must hash the same role and nonce. NormalizeKey makes a key typed in lower
        // case or with spaces give the same proof, while hyphens stay part of the key.
        return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes("selvabex-" + role + "|" + nonce)));
    }

    public static bool ProofOk(string key, string role, string nonce, string? proof)
    {
        if (string.IsNullOrEmpty(proof)) return false;
        var a = Encoding.ASCII.GetBytes(Proof(key, role, nonce));
        var b = Encoding.ASCII.GetBytes(proof);
        // A proof of a different length is rejected first. FixedTimeEquals then compares all the
        // bytes without stopping at the first difference.
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>Elle yazılan anahtarlar da eşleşsin diye boşluklar atılır, büyük harfe çevrilir.</summary>
    public static string NormalizeKey(string? key) => (key ?? "").Trim().ToUpperInvariant().Replace(" ", "");

    /// <summary>
    /// The length is counted after normalization, so hyphens count toward the 12 characters.
    /// </summary>
    public static bool KeyUsable(string? key) => NormalizeKey(key).Length >= 12;

    // --- durum iletisi ---

    public static JsonObject StatusJson(RedundancyStatus s) => new()
    {
        ["t"] = "durum",
        ["surum"] = s.ListVersion,
        ["sira"] = s.Index,
        ["yol"] = s.FilePath,
        ["bas"] = s.TrimStart,
        ["gecen"] = Math.Round(s.Elapsed, 3),
        ["duraklat"] = s.Paused,
        ["dolgu"] = s.Filler,
        ["logo"] = s.Logo,
        ["bant"] = s.Ticker
    };

    public static RedundancyStatus? ParseStatus(JsonObject o)
    {
        try
        {
            // A missing field takes its default, such as Index -1 for nothing on air. A field of
            // the wrong JSON type throws, and the whole message becomes null.
            return new RedundancyStatus(
                o["surum"]?.GetValue<long>() ?? 0,
                o["sira"]?.GetValue<int>() ?? -1,
                o["yol"]?.GetValue<string>(),
                o["bas"]?.GetValue<double>() ?? 0,
                o["gecen"]?.GetValue<double>() ?? 0,
                o["duraklat"]?.GetValue<bool>() ?? false,
                o["dolgu"]?.GetValue<bool>() ?? false,
                o["logo"]?.GetValue<bool>() ?? false,
                o["bant"]?.GetValue<bool>() ?? false);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // --- karar (saf) ---

    /// <summary>Yerel öğe ananınkiyle aynı mı: sıra, yol (/ ve \ eşit, büyük/küçük harf duyarsız) ve başlangıç kırpması.</summary>
    public static bool SameItem(int localIndex, string? localPath, double localTrim, RedundancyStatus main)
        => localIndex == main.Index && localIndex >= 0
           && string.Equals(Norm(localPath), Norm(main.FilePath), StringComparison.OrdinalIgnoreCase)
           && Math.Abs(localTrim - main.TrimStart) < 0.01;

    static string Norm(string? p) => (p ?? "").Replace('/', '\\').Trim();

    /// <summary>Yedeğin ana duruma göre yapacağı eylem: dolgu, durdur, oynat, duraklat/sürdür ya da
    /// kayma eşiği aşılmış ve son düzeltmeden bu yana en az 20 sn geçmişse yeniden eşitleme.</summary>
    public static RedundancyAction Decide(RedundancyStatus main, bool localPlaying, bool localFiller, bool localPaused,
                                          int localIndex, string? localPath, double localTrim, double localElapsed,
                                          double maxDrift, double sinceResync)
    {
        // Filler on the main outranks every other field.
        if (main.Filler)
            return localFiller ? RedundancyAction.None : RedundancyAction.Filler;

        if (main.Index < 0 || string.IsNullOrWhiteSpace(main.FilePath))
            return (localPlaying || localFiller) ? RedundancyAction.Stop : RedundancyAction.None;

        // This comes before the pause check. If the main is paused on a different item, the backup
        // is first told to Play and only gets Pause on a later call.
        if (!localPlaying || localFiller || !SameItem(localIndex, localPath, localTrim, main))
            return RedundancyAction.Play;

        if (main.Paused != localPaused)
            return main.Paused ? RedundancyAction.Pause : RedundancyAction.Resume;

        // Drift is checked only while the main is playing, and the threshold is never below 0.08
        // s. With maxDrift 0.05, local 12.30 s and main 12.10 s differ by 0.20, so Resync follows
        // if at least 20 s have passed since the last one.
        if (!main.Paused && Math.Abs(localElapsed - main.Elapsed) > Math.Max(0.08, maxDrift) && sinceResync >= 20)
            return RedundancyAction.Resync;

        return RedundancyAction.None;
    }

    /// <summary>
    /// Play shows the index counted from one, so Index 0 reads as öğe 1. Actions without their own
    /// text print their enum name.
    /// </summary>
    public static string Describe(RedundancyAction a, RedundancyStatus s) => a switch
    {
        RedundancyAction.Play => $"öğe {s.Index + 1}, {s.Elapsed.ToString("0.00", CultureInfo.InvariantCulture)} sn",
        RedundancyAction.Resync => "kayma düzeltmesi (" + s.Elapsed.ToString("0.00", CultureInfo.InvariantCulture) + " sn)",
        _ => a.ToString()
    };
}

public sealed record RedundancyStatus(long ListVersion, int Index, string? FilePath, double TrimStart, double Elapsed,
                                      bool Paused, bool Filler, bool Logo, bool Ticker);
