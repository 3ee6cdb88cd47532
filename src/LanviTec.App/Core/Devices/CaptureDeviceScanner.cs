/*
 * Describes capture inputs, output cards and the result of a capture scan as immutable records
 * whose text forms feed display lists. CaptureScanResult holds the driver state, an optional error
 * and the inputs found, and its Signature compresses those inputs into one string so two scans can
 * be compared by plain string equality.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanviTec.App.Core.Devices;

/// <summary>Bir yakalama kartı girişi; sürücü desteği olmayan aygıtlar IsUnsupported ile işaretlenir.</summary>
public sealed class CaptureInputInfo
{
    public int DeviceNumber { get; init; }
    public string DisplayName { get; init; } = "";
    public string ModelName { get; init; } = "";
    public bool SupportsCapture { get; init; } = true;
    public IReadOnlyList<string> Formats { get; init; } = System.Array.Empty<string>();
    public bool IsUnsupported { get; init; }
    public string Vendor { get; init; } = "DeckLink";

    /// <summary>
    /// Supported inputs show a "DECKLINK" label with the device number and ignore Vendor;
    /// unsupported ones show Vendor instead, with no number.
    /// </summary>
    public override string ToString() => IsUnsupported
        ? $"{Vendor}: {DisplayName}  (sürücü desteği bekleniyor)"
        : $"DECKLINK {DeviceNumber} — {DisplayName}";
}

/// <summary>Çıkışa basan bir DeckLink kartı + kanal portu.</summary>
public sealed class OutputCardInfo
{
    public string Vendor { get; init; } = "Blackmagic DeckLink";
    public int DeviceNumber { get; init; }
    public string DisplayName { get; init; } = "";
    public string ModelName { get; init; } = "";
    public string PortText { get; init; } = "";          // «2 — SDI Port 1»
    public bool SupportsInternalKeying { get; init; }
    public bool SupportsExternalKeying { get; init; }
    public bool IsUnsupported { get; init; }

    public string Features
    {
        get
        {
            // The two base features are always listed; with both keyer flags set, four entries are
            // joined by ", ".
            var f = new List<string> { "SDI/HDMI çıkış", "gömülü ses" };
            if (SupportsInternalKeying) f.Add("iç keyer");
            if (SupportsExternalKeying) f.Add("dış keyer (fill + key)");
            return string.Join(", ", f);
        }
    }

    /// <summary>
    /// The port is appended after " · " only when PortText is non-empty.
    /// </summary>
    public override string ToString() => IsUnsupported
        ? $"{Vendor} · {DisplayName}  (sürücü desteği bekleniyor)"
        : $"{DeviceNumber}. {DisplayName}{(PortText.Length > 0 ? " · " + PortText : "")}  ({Vendor})";
}

public sealed class CaptureScanResult
{
    public bool DriverAvailable { get; init; }
    public string? Error { get; init; }
    public List<CaptureInputInfo> Inputs { get; init; } = new();

    /// <summary>
    /// An input DeckLink, 1, "X" with formats A and B yields "DeckLink:1:X:A,B". Reordering the
    /// inputs changes the signature.
    /// </summary>
    public string Signature => string.Join("|",
        Inputs.Select(i => $"{i.Vendor}:{i.DeviceNumber}:{i.DisplayName}:{string.Join(",", i.Formats)}"));
}
