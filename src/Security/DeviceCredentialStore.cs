/*
 * Keeps one controller credential per name under the user's local application data or a
 * caller-given root, encrypted with DPAPI for the current Windows user. The constructor fixes the
 * path. Save creates the directory and writes the file, and TryLoad reads it back, returning null
 * when the file is absent.
 */
using System.Security.Cryptography;
using System.Text;

namespace TeamAccess.Core.Security;

public sealed class DeviceCredentialStore
{
    private readonly string path;

    public DeviceCredentialStore(string name, string? root = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A credential name is required.", nameof(name));

        var directory = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TeamAccess",
            "Controller",
            "credentials");
        // If filtering leaves nothing, for example from "..", the file is named just ".dat".
        var safeName = new string(name.Where(character => char.IsLetterOrDigit(character) || character is '-' or '_').ToArray());
        path = Path.Combine(directory, safeName + ".dat");
    }

    public string? TryLoad()
    {
        if (!File.Exists(path))
            return null;

        var protectedBytes = File.ReadAllBytes(path);
        var credentialBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        var value = Encoding.UTF8.GetString(credentialBytes);
        // A whitespace-only credential is treated as absent; Save never writes one, since it
        // rejects such input.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    public void Save(string credential)
    {
        if (string.IsNullOrWhiteSpace(credential))
            throw new ArgumentException("Credential is required.", nameof(credential));

        var directory = Path.GetDirectoryName(path) ??
            throw new InvalidOperationException("Credential directory is unavailable.");
        // CreateDirectory does nothing if the folder already exists, so repeated saves succeed.
        Directory.CreateDirectory(directory);
        var temporaryPath = path + ".tmp";
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(credential), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(temporaryPath, protectedBytes);
        File.Move(temporaryPath, path, true);
    }
}
