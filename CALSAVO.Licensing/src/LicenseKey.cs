using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CALSAVO.Licensing;

/// <summary>
/// The license key format. Keys use an alphabet without I, O, 0 and 1, so keys read
/// aloud are less ambiguous.
/// </summary>
public static partial class LicenseKey
{
    private const string ALPHABET = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const int GROUPS = 4;
    private const int GROUP_LENGTH = 5;

    [GeneratedRegex("^CALSAVO(-[A-HJ-NP-Z2-9]{5}){4}$")]
    private static partial Regex KeyFormat();

    /// <summary>A fresh license key like CALSAVO-ABCDE-FGHJK-LMNPQ-RSTUV.</summary>
    public static string Generate()
    {
        byte[] random = RandomNumberGenerator.GetBytes(GROUPS * GROUP_LENGTH);
        var key = new StringBuilder("CALSAVO");

        for (int i = 0; i < random.Length; i++)
        {
            if (i % GROUP_LENGTH == 0) key.Append('-');
            // 32 possible values masked out of the random byte: no modulo bias.
            key.Append(ALPHABET[random[i] & 0b11111]);
        }
        return key.ToString();
    }

    /// <summary>Uppercases the key and removes spaces, returns null when it has not the format.</summary>
    public static string? Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;

        string key = new([.. input.Where(c => !char.IsWhiteSpace(c))]);
        key = key.ToUpperInvariant();
        return KeyFormat().IsMatch(key) ? key : null;
    }

    /// <summary>SHA256 of the normalized key, this is how keys are stored on the server.</summary>
    public static string Hash(string normalizedKey)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedKey)));
}
