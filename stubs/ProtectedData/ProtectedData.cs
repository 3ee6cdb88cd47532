// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), used where the program
// is built on a machine that is not Windows. It encrypts for real, with AES-GCM under a random
// 256-bit key kept in a file per scope (LocalMachine: the common application data folder,
// CurrentUser: the user's application data folder); the entropy is bound in as associated data.
// SELVABEX_DPAPI_KEY_DIR, when set, names the folder of the key files instead.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser = 0, LocalMachine = 1 }

public static class ProtectedData
{
    static readonly object Sync = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var cipher = new byte[userData.Length];
        using (var aes = new AesGcm(Key(scope), tag.Length))
            aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        int n = AesGcm.NonceByteSizes.MaxSize, t = AesGcm.TagByteSizes.MaxSize;
        if (encryptedData.Length < n + t) throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - n - t];
        using (var aes = new AesGcm(Key(scope), t))
            aes.Decrypt(encryptedData.AsSpan(0, n), encryptedData.AsSpan(n + t), encryptedData.AsSpan(n, t), plain, optionalEntropy);
        return plain;
    }

    static byte[] Key(DataProtectionScope scope)
    {
        var folder = Environment.GetEnvironmentVariable("SELVABEX_DPAPI_KEY_DIR");
        if (string.IsNullOrWhiteSpace(folder))
            folder = Environment.GetFolderPath(scope == DataProtectionScope.LocalMachine
                ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.Create);
        var path = Path.Combine(folder, scope == DataProtectionScope.LocalMachine ? ".dpapi-machine.key" : ".dpapi-user.key");
        lock (Sync)
        {
            if (File.Exists(path)) return File.ReadAllBytes(path);
            Directory.CreateDirectory(folder);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(path, key);
            return key;
        }
    }
}
