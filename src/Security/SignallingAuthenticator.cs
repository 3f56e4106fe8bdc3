/*
 * Proves knowledge of an enrollment secret with HMAC-SHA256 over the device ID and challenge
 * joined by '|'; Verify recomputes the proof and compares.
 */
using System.Security.Cryptography;
using System.Text;

namespace TeamAccess.Core.Security;

public static class SignallingAuthenticator
{
    public static string CreateProof(string deviceId, string challenge, string enrollmentSecret)
    {
        var key = Encoding.UTF8.GetBytes(enrollmentSecret);
        var data = Encoding.UTF8.GetBytes(deviceId + "|" + challenge);
        return Convert.ToBase64String(HMACSHA256.HashData(key, data));
    }

    public static bool Verify(string deviceId, string challenge, string proof, string enrollmentSecret)
    {
        if (string.IsNullOrWhiteSpace(proof) || string.IsNullOrWhiteSpace(enrollmentSecret))
            return false;

        try
        {
            var expected = Convert.FromBase64String(CreateProof(deviceId, challenge, enrollmentSecret));
            var provided = Convert.FromBase64String(proof);
            // Compares in constant time for equal lengths; a proof of a different length returns
            // false, and undecodable Base64 ends in the FormatException catch.
            return CryptographicOperations.FixedTimeEquals(expected, provided);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
