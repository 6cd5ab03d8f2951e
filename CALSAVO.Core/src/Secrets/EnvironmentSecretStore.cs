namespace CALSAVO.Core.Secrets;

/// <summary>
/// Secrets in environment variables <c>CALSAVO_SECRET_&lt;NAME&gt;</c>: for machines without a credential store, and
/// to override one (services, containers, tests).
/// </summary>
public class EnvironmentSecretStore
{
    public const string PREFIX = "CALSAVO_SECRET_";

    /// <summary>The variable of a secret: the name upper-cased, other characters than letters and digits as '_'.</summary>
    public static string VariableName(string name) =>
        PREFIX + string.Concat(name.ToUpperInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_'));

    /// <summary>The value, or null when the variable is not set or empty.</summary>
    public string? Get(string name) => Environment.GetEnvironmentVariable(VariableName(name)) is { Length: > 0 } value ? value : null;
}
