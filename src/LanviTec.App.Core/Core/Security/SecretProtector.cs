/*
 * Encrypts and decrypts stored strings with Windows DPAPI at machine scope and a fixed entropy,
 * marking encrypted values with a text prefix followed by Base64 ciphertext. Values without the
 * prefix pass through Unprotect unchanged, so older plain-text settings still load.
 */
using System.Security.Cryptography;
using System.Text;

namespace LanviTec.App.Core.Security;

public static class SecretProtector
{
    public const string Prefix = "dpapi:";

    /// <summary>
    /// Protect and Unprotect must use the same entropy bytes; if they change, every stored value
    /// fails to decrypt and comes back empty.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("LanviTec/settings/v1");

    public static bool IsProtected(string? value)
        => !string.IsNullOrEmpty(value) &&
           value.StartsWith(Prefix, StringComparison.Ordinal);

    public static string Protect(string? plain)
    {
        if (string.IsNullOrEmpty(plain))
            return plain!;

        // Already-prefixed input is returned as is, so protecting twice does not wrap the value
        // twice.
        if (IsProtected(plain))
            return plain;

        try
        {
            var bytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(plain),
                Entropy,
                DataProtectionScope.LocalMachine);

            return Prefix + Convert.ToBase64String(bytes);
        }
        catch
        {
            // If DPAPI fails, the plain text is returned and would be stored without the prefix.
            return plain;
        }
    }

    public static string Unprotect(string? stored)
    {
        if (!IsProtected(stored))
            return stored!;

        try
        {
            var bytes = Convert.FromBase64String(
                stored!.Substring(Prefix.Length));

            var plain = ProtectedData.Unprotect(
                bytes,
                Entropy,
                DataProtectionScope.LocalMachine);

            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            // Bad Base64, or data protected on another machine or with other entropy, yields an
            // empty string instead of an exception.
            return "";
        }
    }
}
