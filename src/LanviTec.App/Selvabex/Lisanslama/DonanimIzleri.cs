using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Selvabex.Lisanslama;

/// <summary>Bilgisayarın kalıcı kimliği ve sanal makine olup olmadığı.</summary>
public sealed record DonanimIzleri(string Kimlik, bool SanalMakine)
{
    /// <summary>
    /// These are matched as case-insensitive substrings of the manufacturer and product text. A
    /// single hit marks the machine as virtual.
    /// </summary>
    private static readonly string[] SanalUreticiler = { "VMware", "VirtualBox", "QEMU", "KVM", "Xen", "Parallels", "Virtual Machine", "Bochs" };

    /// <summary>Windows'ta MachineGuid ile BIOS üreticisi, başka yerde /etc/machine-id ile DMI bilgisi.</summary>
    public static DonanimIzleri Oku()
    {
        string kimlik, uretici;
        if (OperatingSystem.IsWindows())
        {
            kimlik = Kayit(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
            // Both fields are joined, so a vendor name is found whether it sits in the
            // manufacturer or in the product name.
            uretici = Kayit(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer") + " " + Kayit(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName");
        }
        else
        {
            kimlik = Dosya("/etc/machine-id");
            uretici = Dosya("/sys/class/dmi/id/sys_vendor") + " " + Dosya("/sys/class/dmi/id/product_name");
        }
        // Kimlik okunamazsa bilgisayar adı kullanılır.
        if (kimlik.Length == 0) kimlik = Environment.MachineName;
        return new(kimlik, SanalUreticiler.Any(u => uretici.Contains(u, StringComparison.OrdinalIgnoreCase)));
    }

    [SupportedOSPlatform("windows")]
    private static string Kayit(string yol, string ad)
    {
        // A missing key, a missing value or any exception gives "". An empty identity then falls
        // back to the machine name, and an empty vendor text matches no entry.
        try { using var k = Registry.LocalMachine.OpenSubKey(yol); return k?.GetValue(ad)?.ToString()?.Trim() ?? ""; }
        catch { return ""; }
    }

    private static string Dosya(string yol)
    {
        // Missing or unreadable files follow the same empty-string rule as Kayit.
        try { return File.Exists(yol) ? File.ReadAllText(yol).Trim() : ""; }
        catch { return ""; }
    }
}
