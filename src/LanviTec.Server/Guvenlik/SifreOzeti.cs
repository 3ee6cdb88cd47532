/*
 * Produces and checks PBKDF2-SHA256 password hashes stored as one dollar-separated string. Also
 * applies the password rules used when accounts are created or changed.
 */
using System.Security.Cryptography;

namespace LanviTec.Server.Guvenlik;

/// <summary>Parola özeti/doğrulaması — şifreler düz metin saklanmaz. PBKDF2(SHA256, 210.000 yineleme,
/// 16 baytlık rastgele tuz). Biçim: "pbkdf2-sha256$210000$&lt;tuz_b64&gt;$&lt;özet_b64&gt;".</summary>
public static class SifreOzeti
{
    private const int Tur = 210_000;
    private const int TuzUzunlugu = 16;
    private const int OzetUzunlugu = 32;
    private const string Onek = "pbkdf2-sha256";

    public const int EnKisaSifre = 8;

    public static string Olustur(string sifre)
    {
        var tuz = RandomNumberGenerator.GetBytes(TuzUzunlugu);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, Tur, HashAlgorithmName.SHA256, OzetUzunlugu);
        return $"{Onek}${Tur}${Convert.ToBase64String(tuz)}${Convert.ToBase64String(ozet)}";
    }

    public static bool Dogrula(string sifre, string saklanan)
    {
        if (string.IsNullOrEmpty(saklanan)) return false;
        var p = saklanan.Split('$');
        // The iteration count is read from the stored string, so hashes made with another count
        // still verify; counts below 10,000 are refused.
        if (p.Length != 4 || p[0] != Onek || !int.TryParse(p[1], out var tur) || tur < 10_000) return false;
        try
        {
            var tuz = Convert.FromBase64String(p[2]);
            var beklenen = Convert.FromBase64String(p[3]);
            // Derives as many bytes as were stored and compares them in fixed time.
            var hesaplanan = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, tur, HashAlgorithmName.SHA256, beklenen.Length);
            return CryptographicOperations.FixedTimeEquals(hesaplanan, beklenen);
        }
        catch { return false; }
    }

    /// <summary>Asgari kurallar: en az 8 karakter, en az bir harf + bir rakam.</summary>
    public static string? KuralHatasi(string sifre)
    {
        if (string.IsNullOrEmpty(sifre) || sifre.Length < EnKisaSifre) return $"Şifre en az {EnKisaSifre} karakter olmalı.";
        if (!sifre.Any(char.IsLetter) || !sifre.Any(char.IsDigit)) return "Şifrede en az bir harf ve bir rakam olmalı.";
        // Checked after the other rules: "abcdefgh" fails for lacking a digit, while "abcdefg1"
        // passes.
        if (sifre.Length > 200) return "Şifre çok uzun.";
        return null;
    }
}
