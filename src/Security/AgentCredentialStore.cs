/*
 * Keeps one agent credential per device ID in a file under the user's local application data, or
 * under a caller-given root. The constructor fixes the file path once, and TryLoad and Save both
 * use it. Both encrypt with Windows DPAPI under the current user, so only that user account can
 * read the file back.
 */
using System.Security.Cryptography;
using System.Text;

namespace TeamAccess.Core.Security;

public sealed class AgentCredentialStore
{
    private readonly string path;

    public AgentCredentialStore(string deviceId, string? root = null)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            throw new ArgumentException("A device ID is required.", nameof(deviceId));

        var directory = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TeamAccess",
            "Agent",
            "credentials");
        // Keeps only letters, digits, '-' and '_', so "pc/01.a" becomes "pc01a"; IDs that differ
        // only in dropped characters share one file.
        var safeName = new string(deviceId.Where(character => char.IsLetterOrDigit(character) || character is '-' or '_').ToArray());
        path = Path.Combine(directory, safeName + ".dat");
    }

    public string? TryLoad()
    {
        if (!File.Exists(path))
            return null;

        var encrypted = File.ReadAllBytes(path);
        // Throws CryptographicException if the bytes were not protected by this user.
        var bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
        var value = Encoding.UTF8.GetString(bytes);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    public void Save(string credential)
    {
        if (string.IsNullOrWhiteSpace(credential))
            throw new ArgumentException("Credential is required.", nameof(credential));

        var directory = Path.GetDirectoryName(path) ??
            throw new InvalidOperationException("Credential directory is unavailable.");
        Directory.CreateDirectory(directory);
        var temporaryPath = path + ".tmp";
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(credential), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(temporaryPath, bytes);
        File.Move(temporaryPath, path, true);
    }
}
