/*
 * Signs and verifies license payloads as compact tokens: camelCase JSON signed with ECDSA over
 * SHA-256, emitted as base64url(json), a dot, then base64url(signature). Verification checks the
 * signature over the exact decoded bytes before deserializing, and reports each listed kind of
 * malformed input as false instead of throwing.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace CALSAVO.Licensing;

public sealed record LicensePayload
{
    public int Version { get; init; } = 1;
    public required string LicenseId { get; init; }
    public required string User { get; init; }
    public string? Name { get; init; }
    public required string Edition { get; init; }
    public required string MachineId { get; init; }
    public required DateTimeOffset IssuedAt { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public required DateOnly UpdatesUntil { get; init; }
}

public static class LicenseToken
{
    private static readonly JsonSerializerOptions JSON = new(JsonSerializerDefaults.Web);
    public static string Create(LicensePayload payload, ECDsa privateKey)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, JSON);
        // The fixed-length r-then-s concatenation is used instead of DER, so its length depends
        // only on the key's curve, and TryVerify must use the same format.
        var signature = privateKey.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Base64Url.EncodeToString(bytes) + "." + Base64Url.EncodeToString(signature);
    }
    public static bool TryVerify(string? token, ECDsa publicKey, out LicensePayload? payload)
    {
        payload = null;
        if (string.IsNullOrWhiteSpace(token)) return false;
        // StringSplitOptions.None keeps empty segments, so "a.b.c" gives three parts and is
        // rejected.
        var parts = token.Split('.', StringSplitOptions.None); if (parts.Length != 2) return false;
        try
        {
            var bytes = Base64Url.DecodeFromChars(parts[0].AsSpan());
            var signature = Base64Url.DecodeFromChars(parts[1].AsSpan());
            if (!publicKey.VerifyData(bytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return false;
            // Only shape and signature are checked here; ExpiresAt, MachineId and UpdatesUntil are
            // not compared.
            payload = JsonSerializer.Deserialize<LicensePayload>(bytes, JSON); return payload is not null;
        } catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException or ArgumentException) { return false; }
    }
    public static ECDsa LoadPublicKey(string pem) { var key = ECDsa.Create(); key.ImportFromPem(pem.AsSpan()); return key; }
}
