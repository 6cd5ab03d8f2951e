/*
 * Holds the name and options for adding or editing a target, with option groups for File, Mail,
 * Webhook and Plugin targets as their descriptions say. Every option is optional here; Validate
 * checks only the form of values that were given and returns the first error in the order of its
 * checks. Type and security must be TargetType and MailSecurity names, ignoring case. Each header
 * needs a colon, and each plugin setting needs a name before '='.
 */
using System;
using System.ComponentModel;
using System.Linq;

using static CALSAVO.Core.Models.Configuration.Target;

using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Settings;

internal class AddEditTargetSettings : BaseCommandSettings
{
    [Description("Target name (must be unique), used by jobs")]
    [CommandArgument(0, "<name>")]
    public string Name { get; set; } = string.Empty;

    [Description("Target type: File, Mail, Webhook or Plugin")]
    [CommandOption("-t|--type")]
    public string? Type { get; set; }

    [Description("Extra info about target")]
    [CommandOption("-d|--description")]
    public string? Description { get; set; }

    [Description("File: folder output files are copied to, e.g. a network share. Relative to the workspace when not absolute")]
    [CommandOption("--directory")]
    public string? Directory { get; set; }

    [Description("Mail: SMTP server host name")]
    [CommandOption("--smtp-host")]
    public string? SmtpHost { get; set; }

    /// <summary>
    /// Nullable so an omitted port stays null, distinct from any number the user typed.
    /// </summary>
    [Description("Mail: SMTP port (default 587)")]
    [CommandOption("--smtp-port")]
    public int? SmtpPort { get; set; }

    [Description("Mail: Auto (default), None, StartTls or SslOnConnect")]
    [CommandOption("--security")]
    public string? Security { get; set; }

    [Description("Mail: SMTP user name, omit when the server needs no login")]
    [CommandOption("--user-name")]
    public string? UserName { get; set; }

    [Description("Mail: SMTP password. Use {secret:name} so the password is not stored in the workspace")]
    [CommandOption("--password")]
    public string? Password { get; set; }

    [Description("Mail: sender address")]
    [CommandOption("--from")]
    public string? From { get; set; }

    [Description("Mail: comma delimited recipient addresses")]
    [CommandOption("--to")]
    public string? To { get; set; }

    [Description("Mail: comma delimited copy addresses")]
    [CommandOption("--cc")]
    public string? Cc { get; set; }

    [Description("Mail: subject, placeholders {job} {rows} {databases} {failed} {date}")]
    [CommandOption("--subject")]
    public string? Subject { get; set; }

    [Description("Webhook: URL every output file is sent to, placeholders {file} {job}")]
    [CommandOption("--url")]
    public string? Url { get; set; }

    [Description("Webhook: POST (default) or PUT")]
    [CommandOption("--method")]
    public string? Method { get; set; }

    [Description("Webhook: request header \"Name: value\", can be repeated. Use {secret:name} for tokens")]
    [CommandOption("--header")]
    public string[]? Headers { get; set; }

    [Description("Plugin: name of an installed target plugin (calsavo plugin list)")]
    [CommandOption("--plugin")]
    public string? Plugin { get; set; }

    [Description("Plugin: setting \"name=value\", can be repeated. Use {secret:name} for passwords and tokens")]
    [CommandOption("--setting")]
    public string[]? PluginSettings { get; set; }

    public override ValidationResult Validate()
    {
        // Enum.TryParse also accepts a numeric string, so such a value passes this check.
        if (!string.IsNullOrWhiteSpace(Type)
            && !Enum.TryParse<TargetType>(Type, ignoreCase: true, out _))
        {
            return ValidationResult.Error($"Invalid target type \"{Type}\". Valid values are: "
                + string.Join(", ", Enum.GetNames<TargetType>()));
        }

        if (!string.IsNullOrWhiteSpace(Security)
            && !Enum.TryParse<MailSecurity>(Security, ignoreCase: true, out _))
        {
            return ValidationResult.Error($"Invalid security \"{Security}\". Valid values are: "
                + string.Join(", ", Enum.GetNames<MailSecurity>()));
        }

        // Only the presence of a colon is checked: "Authorization Bearer x" is rejected, while
        // "X-Key: {secret:k}" passes; when Headers is null the result is null and no error is
        // raised.
        var badHeader = Headers?.FirstOrDefault(h => !h.Contains(':'));
        if (badHeader != null)
        {
            return ValidationResult.Error(
                $"Header \"{badHeader}\" must be written as \"Name: value\"");
        }

        // IndexOf is -1 without '=' and 0 when '=' comes first, so "timeout" and "=5" are rejected
        // while "timeout=5" and "a=b=c" pass.
        var badSetting = PluginSettings?.FirstOrDefault(s => s.IndexOf('=') < 1);
        if (badSetting != null)
        {
            return ValidationResult.Error(
                $"Setting \"{badSetting}\" must be written as \"name=value\"");
        }

        return ValidationResult.Success();
    }
}
