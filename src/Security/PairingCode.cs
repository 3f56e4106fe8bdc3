/*
 * Creates six-digit pairing codes, checks their form and derives an HMAC-SHA256 proof of a
 * challenge keyed by the code.
 */
using System.Security.Cryptography;
using System.Text;

namespace TeamAccess.Core.Security;

public static class PairingCode
{
    public static string Generate()
    {
        // The upper bound is exclusive, so the range is 100000 to 999999: always six digits with
        // no leading zero.
        var value = RandomNumberGenerator.GetInt32(100000, 1000000);
        return value.ToString();
    }

    public static bool IsValid(string value)
    {
        return value != null && value.Length == 6 && value.All(char.IsDigit);
    }

    public static string CreateProof(string challenge, string pairingCode)
    {
        var key = Encoding.UTF8.GetBytes(pairingCode);
        var data = Encoding.UTF8.GetBytes(challenge);
        return Convert.ToBase64String(HMACSHA256.HashData(key, data));
    }
}
