using CALSAVO.Core.Scheduling;
using Spectre.Console;

namespace CALSAVO.CLI.Commands;

/// <summary>
/// Lets the scheduling commands ask for a cron schedule, either from the command line or a prompt
/// </summary>
internal static class ScheduleInput
{
    /// <summary>
    /// The option value, or after a prompt, the cron schedule ("minute hour day month weekday"). Returns null for no schedule
    /// </summary>
    public static string Resolve(string option, string current)
    {
        if (!string.IsNullOrWhiteSpace(option))
        {
            return Normalize(option);
        }

        var prompt = new TextPrompt<string>($"Schedule for CALSAVO.Agent [grey]({Markup.Escape("cron \"minute hour day month weekday\", e.g. \"0 6 * * 1-5\" (06:00 on workdays), \"*/30 * * * *\" or @hourly, @daily")}; empty or \"none\" = not scheduled)[/]:")
            .AllowEmpty()
            .Validate(value => IsNone(value) || JobSchedule.Validate(value) == null
                ? ValidationResult.Success()
                : ValidationResult.Error($"[red]{Markup.Escape(JobSchedule.Validate(value))}[/]"));

        if (!string.IsNullOrWhiteSpace(current))
        {
            prompt.DefaultValue(current);
        }

        return Normalize(AnsiConsole.Prompt(prompt));
    }

    private static string Normalize(string value) => IsNone(value) ? null : value.Trim();
    private static bool IsNone(string value) => string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "none", StringComparison.OrdinalIgnoreCase);
}
