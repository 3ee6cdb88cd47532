/*
 * Supplies the server's TLS certificate, reusing a PFX file whose password is kept beside it
 * encrypted with machine-scope DPAPI, or creating a new self-signed one. Reuse needs both files,
 * successful decryption and loading, and more than 30 days of validity left. In every other case a
 * new RSA 2048 certificate is made and written over the old files. Both paths write the thumbprint
 * to a sibling file.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace LanviTec.Server.Altyapi;

/// <summary>
/// TLS için kendi imzalı sertifika. Parolası makine kapsamında DPAPI ile
/// şifrelenerek saklanır.
/// </summary>
public static class Sertifika
{
    public static X509Certificate2 YukleYaDaUret(SunucuAyarlari ayarlar)
    {
        string dosya = ayarlar.SertifikaDosyasi;
        // Siblings share the base name, e.g. sertifika.pfx gives sertifika.anahtar and
        // sertifika.parmakizi.
        string sirDosyasi = Path.ChangeExtension(dosya, ".anahtar");
        string parmak = Path.ChangeExtension(dosya, ".parmakizi");

        if (File.Exists(dosya) && File.Exists(sirDosyasi))
        {
            try
            {
                string sir = Coz(File.ReadAllText(sirDosyasi));
                var mevcut = new X509Certificate2(dosya, sir,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
                // Süresinin bitmesine 30 günden az kalmışsa yenisi üretilir.
                if (mevcut.NotAfter > DateTime.Now.AddDays(30))
                {
                    File.WriteAllText(parmak, mevcut.Thumbprint);
                    return mevcut;
                }
            }
            catch
            {
                // Bozuksa yenisi üretilir.
            }
        }

        // 24 random bytes give a 32-character Base64 password.
        string yeniSir = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        var certificate = Uret();
        File.WriteAllBytes(dosya, certificate.Export(X509ContentType.Pfx, yeniSir));
        File.WriteAllText(sirDosyasi, Sifrele(yeniSir));
        File.WriteAllText(parmak, certificate.Thumbprint);
        // Reloaded from the written PFX with the same flags as the reuse path, so both paths
        // return a certificate loaded the same way.
        return new X509Certificate2(dosya, yeniSir,
            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
    }

    static X509Certificate2 Uret()
    {
        using var rsa = RSA.Create(2048);
        var istek = new CertificateRequest(
            "CN=" + Environment.MachineName + " - lanviTec",
            rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddDnsName(Environment.MachineName);
        san.AddIpAddress(IPAddress.Loopback);
        // The addresses are fixed when the certificate is made; a later address change is not
        // picked up until a new certificate is generated.
        foreach (var adres in YerelAdresler()) san.AddIpAddress(adres);

        istek.CertificateExtensions.Add(san.Build(false));
        // Marked as not a certificate authority.
        istek.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        istek.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, false));
        // This OID is the server-authentication usage.
        istek.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));

        // Validity starts one day back and runs five years.
        return istek.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
    }

    /// <summary>
    /// IPv4 addresses of interfaces that are up and not loopback, without duplicates; any exception
    /// gives an empty list.
    /// </summary>
    public static IEnumerable<IPAddress> YerelAdresler()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .Distinct()
                .ToList();
        }
        catch
        {
            return Array.Empty<IPAddress>();
        }
    }

    static string Sifrele(string metin)
        => Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(metin), null, DataProtectionScope.LocalMachine));

    /// <summary>
    /// Trim lets the key file carry surrounding whitespace or a trailing newline.
    /// </summary>
    static string Coz(string metin)
        => Encoding.UTF8.GetString(ProtectedData.Unprotect(
            Convert.FromBase64String(metin.Trim()), null, DataProtectionScope.LocalMachine));
}
