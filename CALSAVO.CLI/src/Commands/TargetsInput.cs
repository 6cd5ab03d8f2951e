using CALSAVO.Core.Services;
using Spectre.Console;

namespace CALSAVO.CLI.Commands;

/// <summary>
/// Reads the targets of a job from the --targets option or a pick list.
/// </summary>
internal static class TargetsInput
{
    public const string NO_TARGETS = "none";

    /// <summary>
    /// Turns the --targets option (comma separated names, or "none") or a pick list of the existing targets into
    /// the target names saved on the job. Returns null when a name doesn't exist: the caller stops.
    /// </summary>
    public static List<string>? Resolve(string? option, IReadOnlyCollection<string> current, IConfigurationStore configuration)
    {
        var available = configuration.GetAllTargets().Select(t => t.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        List<string> targets;

        if (!string.IsNullOrWhiteSpace(option))
        {
            targets = string.Equals(option.Trim(), NO_TARGETS, StringComparison.OrdinalIgnoreCase)
                ? new()
                : option.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }
        else
        {
            var prompt = new MultiSelectionPrompt<string>()
                .Title("Deliver output files to [green]targets[/] (none = results only on screen in the desktop app):")
                .NotRequired()
                .PageSize(10)
                .InstructionsText("[grey](Press [blue]<space>[/] to toggle, [green]<enter>[/] to accept)[/]")
                .AddChoices(available);

            IReadOnlyCollection<string> preselected = current.Count > 0 ? current : new[] { "output" };
            foreach (var choice in available.Where(a => preselected.Contains(a, StringComparer.OrdinalIgnoreCase)))
            {
                prompt.Select(choice);
            }

            targets = AnsiConsole.Prompt(prompt);
        }

        if (targets.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]Note:[/] the job has no targets. Its results are only shown on screen (desktop app, terminal UI or calsavo run job); the agent won't run it. Add \"output\" to keep files in the workspace output folder.");
            return targets;
        }

        var missing = targets.Where(n => !available.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
        if (missing.Count > 0)
        {
            AnsiConsole.MarkupLine("[red]Target(s) " + Markup.Escape(string.Join(", ", missing)) + " do not exist.[/] Create them with: calsavo add target <name>");
            return null;
        }

        return targets.Select(n => available.First(a => string.Equals(a, n, StringComparison.OrdinalIgnoreCase))).Distinct().ToList();
    }
}
