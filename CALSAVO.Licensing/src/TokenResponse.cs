/*
 * Immutable records carrying either a token or an error code with its message.
 */
namespace CALSAVO.Licensing;

public sealed record TokenResponse(string Token);

public sealed record ErrorResponse(string Error, string Message);
