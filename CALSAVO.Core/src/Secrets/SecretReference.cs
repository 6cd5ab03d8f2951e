using System.Text.RegularExpressions;

namespace CALSAVO.Core.Secrets;

/// <summary>
/// <c>{secret:name}</c> in connection strings and target settings: the value is kept on this computer (credential
/// store or environment), never in the workspace.
/// </summary>
public static partial class SecretReference
{
    private const string NAME = "[A-Za-z0-9][A-Za-z0-9._-]*";

    [GeneratedRegex(@"\{secret:(" + NAME + @")\}")]
    internal static partial Regex Pattern();

    [GeneratedRegex("^" + NAME + "$")]
    private static partial Regex NamePattern();

    /// <summary>Letters, digits, '.', '_' and '-', starting with a letter or digit.</summary>
    public static bool IsValidName(string? name) => name is not null && NamePattern().IsMatch(name);

    public static string Format(string name) => "{secret:" + name + "}";

    /// <summary>The names the text refers to, each once, in the order they appear.</summary>
    public static IReadOnlyList<string> FindNames(string? text) => string.IsNullOrEmpty(text)
        ? []
        : Pattern().Matches(text).Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>True when a Password (or Pwd) of the connection string is written out instead of referring to a secret.</summary>
    public static bool ContainsPlainPassword(string? connectionString) =>
        !string.IsNullOrEmpty(connectionString) && connectionString
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2))
            .Any(pair => pair.Length == 2
                && pair[0].Trim() is var key
                && (key.Equals("Password", StringComparison.OrdinalIgnoreCase) || key.Equals("Pwd", StringComparison.OrdinalIgnoreCase))
                && HasPlainText(pair[1].Trim().Trim('"', '\'')));

    /// <summary>True when a value is given and refers to no secret, so it is kept as plain text.</summary>
    public static bool HasPlainText(string? value) => !string.IsNullOrWhiteSpace(value) && !Pattern().IsMatch(value);
}
