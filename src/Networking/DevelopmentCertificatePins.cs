/*
 * Reads a pinned certificate fingerprint from a local certificate file, but only in a Development
 * environment with a configured root directory. Any unmet condition yields null rather than an
 * error.
 */
using System.Security.Cryptography.X509Certificates;

namespace TeamAccess.Core.Networking;

public static class DevelopmentCertificatePins
{
    public const string Password = "TeamAccess-Development-Only";

    public static string? TryGetFingerprint(string fileName)
    {
        if (!string.Equals(Environment.GetEnvironmentVariable("TEAMACCESS_ENVIRONMENT"), "Development", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string? directory = Environment.GetEnvironmentVariable("TEAMACCESS_DEVELOPMENT_ROOT");
        if (string.IsNullOrWhiteSpace(directory))
        {
            return null;
        }

        string path = Path.Combine(directory, fileName);
        if (!File.Exists(path))
        {
            return null;
        }

        using X509Certificate2 certificate = new X509Certificate2(path, Password, X509KeyStorageFlags.EphemeralKeySet);
        // The file is opened with EphemeralKeySet, so any private key is kept only in memory.
        return CertificateFactory.Fingerprint(certificate);
    }
}
