namespace CALSAVO.Licensing;

/// <summary>
/// ECDSA P-256 public key used to verify signed <c>.lic</c> envelopes.
/// </summary>
public static class LicensePublicKey
{
    public const string Pem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE7zbfXPztk37s/V11WBE/RYOFG4ak\nI4tKOA4vwzQn09XpCSvvWSk/v3KAhaamMPdAkoGUTaIsdCWSNhxnu7GfYw==\n-----END PUBLIC KEY-----";
}
