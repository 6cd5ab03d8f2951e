/*
 * Defines lowercase snake_case error codes for licensing failures; as const strings they compare
 * by value and can serve as switch case labels.
 */
namespace CALSAVO.Licensing;

/// <summary>
/// Well-known licensing error codes.
/// </summary>
public static class LicenseErrors
{
    /// <summary>
    /// Each value here is distinct, so a code string matches exactly one constant.
    /// </summary>
    public const string InvalidKey = "invalid_key";
    public const string Revoked = "revoked";
    public const string LimitReached = "limit_reached";
    public const string NotActivated = "not_activated";
    public const string BadRequest = "bad_request";
    public const string Unreachable = "unreachable";
    public const string InvalidResponse = "invalid_response";
    public const string NotConfigured = "not_configured";
    public const string NotAllowed = "not_allowed";
}
