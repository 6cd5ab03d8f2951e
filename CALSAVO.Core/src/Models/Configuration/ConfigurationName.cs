using System.Text.RegularExpressions;

namespace CALSAVO.Core.Models.Configuration;

/// <summary>A server, list, job or target: its name is the name of its file.</summary>
public interface IConfigurationItem
{
    string Name { get; set; }
}

/// <summary>The rule for the names of servers, lists, jobs and targets (they are file names too).</summary>
public static partial class ConfigurationName
{
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9-]*$")]
    private static partial Regex NamePattern();

    /// <summary>An error text, or null when the name is valid.</summary>
    public static string? Validate(string? name, string kind)
    {
        if (string.IsNullOrWhiteSpace(name)) return $"{kind} name is required.";
        if (!NamePattern().IsMatch(name)) return $"{kind} name \"{name}\" may only contain letters, digits and dashes.";
        return null;
    }
}
