/*
 * Creates self-signed RSA certificates, either short-lived in memory or stored once as a
 * password-protected PFX file and reloaded on later runs. Fingerprint yields the uppercase hex
 * SHA-256 of a certificate's raw bytes, the value the pinning check compares.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TeamAccess.Core.Networking;

public static class CertificateFactory
{
    public static X509Certificate2 LoadOrCreatePersistent(string path, string password, string subject)
    {
        // An existing file is loaded as is, with the same password and flags as a freshly written
        // one.
        if (File.Exists(path))
            return new X509Certificate2(path, password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);

        using X509Certificate2 generated = CreateEphemeral(subject);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, generated.Export(X509ContentType.Pfx, password));
        // Reloads from disk so a new file and an existing file produce identical certificate
        // objects.
        return new X509Certificate2(path, password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
    }

    public static X509Certificate2 CreateEphemeral(string deviceId)
    {
        using RSA rsa = RSA.Create(2048);
        CertificateRequest request = new($"CN={deviceId}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
        SubjectAlternativeNameBuilder san = new();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        // Validity starts one minute in the past to allow small clock differences, and lasts
        // twelve hours.
        X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddHours(12));
        // The PFX round trip gives the returned certificate its own private key, independent of
        // the RSA instance disposed on return.
        return new X509Certificate2(certificate.Export(X509ContentType.Pfx), "", X509KeyStorageFlags.Exportable);
    }

    public static string Fingerprint(X509Certificate certificate) => Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));
}
