// Part of the stand-ins for the server and the agent (see the README).
using System.Security.Cryptography.X509Certificates;
using TeamAccess.Core.Networking;

namespace TeamAccess.StandIn;

internal static class StandInCertificate
{
    /// <summary>
    /// In Development with TEAMACCESS_DEVELOPMENT_ROOT set, the certificate is kept there under
    /// fileName, so callers find its pin through DevelopmentCertificatePins. Otherwise it lives
    /// only as long as the process.
    /// </summary>
    public static X509Certificate2 LoadOrCreate(string fileName, string subject)
    {
        string? root = Environment.GetEnvironmentVariable("TEAMACCESS_DEVELOPMENT_ROOT");
        bool development = string.Equals(Environment.GetEnvironmentVariable("TEAMACCESS_ENVIRONMENT"), "Development", StringComparison.OrdinalIgnoreCase);
        return development && !string.IsNullOrWhiteSpace(root)
            ? CertificateFactory.LoadOrCreatePersistent(Path.Combine(root, fileName), DevelopmentCertificatePins.Password, subject)
            : CertificateFactory.CreateEphemeral(subject);
    }
}
