/*
 * Decides whether a target has the settings its type needs, returning the first problem as text or
 * null. Each type has its own checks: a folder for File; a host, sender and recipient for Mail; an
 * absolute http or https URL and POST or PUT for Webhook; and an installed plugin with its
 * required settings for Plugin. TargetDeliveryService runs it before every delivery, so its send
 * code can assume these fields are set.
 */
using System.Text.RegularExpressions;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Plugins;

namespace CALSAVO.Core.Targets;

/// <summary>Checks that a target has what its type needs to deliver.</summary>
public static partial class TargetValidator
{
    /// <summary>An error text, or null when the target can be used.</summary>
    public static string? Validate(Target target) => Validate(target, new PluginCatalog());

    /// <summary>An error text, or null when the target can be used.</summary>
    public static string? Validate(Target target, PluginCatalog plugins)
    {
        switch (target.Type)
        {
            case Target.TargetType.File:
                return string.IsNullOrWhiteSpace(target.Directory) ? "A File target needs a folder" : null;

            case Target.TargetType.Mail:
                if (string.IsNullOrWhiteSpace(target.SmtpHost))
                    return "A Mail target needs an SMTP server";
                if (string.IsNullOrWhiteSpace(target.From))
                    return "A Mail target needs a sender address (From)";
                // At least one non-blank address is needed; a To list holding only blanks fails.
                if (target.To is null || !target.To.Any(a => !string.IsNullOrWhiteSpace(a)))
                    return "A Mail target needs at least one recipient (To)";
                return null;

            case Target.TargetType.Webhook:
                // {file}, {job} and {secret:name} are filled in at delivery.
                var url = Placeholder().Replace(target.Url ?? string.Empty, "x");
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    return "A Webhook target needs an absolute http:// or https:// URL";
                // A missing method is allowed, and delivery then sends POST.
                if (target.Method is not null && !target.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) && !target.Method.Equals("PUT", StringComparison.OrdinalIgnoreCase))
                    return $"Webhook method \"{target.Method}\" is not POST or PUT";
                return null;

            case Target.TargetType.Plugin:
                if (string.IsNullOrWhiteSpace(target.Plugin))
                    return "A Plugin target needs the name of a target plugin";
                // Plugin names match ignoring case.
                var plugin = plugins.Targets.FirstOrDefault(p => p.Manifest.Name.Equals(target.Plugin, StringComparison.OrdinalIgnoreCase));
                if (plugin is null)
                    return $"Target plugin \"{target.Plugin}\" is not installed";
                // A setting counts as missing only when it is required, has no default and the
                // target leaves it blank; the first such setting is reported by its label, else by
                // its name.
                var missing = (plugin.Manifest.Settings ?? []).FirstOrDefault(s =>
                    s is { Required: true, Default: null } && string.IsNullOrWhiteSpace(target.Settings?.GetValueOrDefault(s.Name)));
                return missing is null ? null : $"{missing.Label ?? missing.Name} is required by plugin {plugin.Manifest.Name}";

            default:
                return $"Unknown target type {target.Type}";
        }
    }

    /// <summary>
    /// Matches one brace pair with no braces inside, such as {job}.
    /// </summary>
    [GeneratedRegex(@"\{[^{}]*\}")]
    private static partial Regex Placeholder();
}
