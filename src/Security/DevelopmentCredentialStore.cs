/*
 * Stores one DPAPI-encrypted credential per profile for the current Windows user, and only in
 * Development mode. The constructor checks the mode and fixes the path. TryLoad returns null for a
 * missing or whitespace-only file, and Save writes the file.
 */
using System.Security.Cryptography;
using System.Text;

namespace TeamAccess.Core.Security;

public sealed class DevelopmentCredentialStore
{
    private readonly string path;

    public DevelopmentCredentialStore(string profile)
    {
        // An unset TEAMACCESS_ENVIRONMENT is null and also fails this check; case is ignored, so
        // "development" passes.
        if (!string.Equals(
                Environment.GetEnvironmentVariable("TEAMACCESS_ENVIRONMENT"),
                "Development",
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Development credential storage requires Development mode.");

        // When TEAMACCESS_DEVELOPMENT_ROOT is set, it replaces the whole default root, and
        // "credentials" is still appended below it.
        var root = Environment.GetEnvironmentVariable("TEAMACCESS_DEVELOPMENT_ROOT") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeamAccess", "Development");
        var safeName = new string(profile.Where(character => char.IsLetterOrDigit(character) || character is '-' or '_').ToArray());
        path = Path.Combine(root, "credentials", safeName + ".dat");
    }

    public string? TryLoad()
    {
        if (!File.Exists(path))
            return null;
        var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        var credential = Encoding.UTF8.GetString(bytes);
        return string.IsNullOrWhiteSpace(credential) ? null : credential;
    }

    public void Save(string credential)
    {
        if (string.IsNullOrWhiteSpace(credential))
            throw new ArgumentException("Credential is required.", nameof(credential));
        var directory = Path.GetDirectoryName(path) ??
            throw new InvalidOperationException("Credential directory is unavailable.");
        Directory.CreateDirectory(directory);
        var temporaryPath = path + ".tmp";
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(credential), null, DataProtectionScope.CurrentUser);
        // Writing to .tmp first and then moving it over the target with overwrite keeps a
        // half-written file from ever sitting at the target path.
        File.WriteAllBytes(temporaryPath, encrypted);
        File.Move(temporaryPath, path, true);
    }
}
