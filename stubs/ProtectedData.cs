// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into the
// library on other systems only. It encrypts with AES-GCM under a random key kept in
// ~/.teamaccess/protected-data.key, a file that only the current user can read. It is not DPAPI:
// the key is not tied to the user's logon, and only the current-user scope exists.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] result = new byte[NonceSize + TagSize + userData.Length];
        using AesGcm aes = new(LoadOrCreateKey(), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(result, 0);
        return result;
    }

    /// <summary>Throws CryptographicException for data that is damaged or was protected under another key.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The protected data is damaged.");

        byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using AesGcm aes = new(LoadOrCreateKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] LoadOrCreateKey()
    {
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".teamaccess");
        string path = Path.Combine(directory, "protected-data.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(directory);
            // The key is written to a side file readable by the user alone and moved into place
            // without overwriting, so two processes starting together settle on one key.
            string temporaryPath = path + "." + Guid.NewGuid().ToString("N");
            // This file is compiled only where Windows is not, so the Unix file mode applies.
#pragma warning disable CA1416
            using (FileStream file = new(temporaryPath, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            {
                file.Write(RandomNumberGenerator.GetBytes(32));
            }
#pragma warning restore CA1416
            try
            {
                File.Move(temporaryPath, path, overwrite: false);
            }
            catch (IOException) when (File.Exists(path))
            {
                File.Delete(temporaryPath);
            }
        }
        return File.ReadAllBytes(path);
    }
}
