/*
 * Edits an existing job. When none of its seven editable options is given, it asks for each field
 * with the current value as the default; otherwise only the non-blank options change fields.
 * Targets and schedule are handed to TargetsInput.Resolve and ScheduleInput.Resolve, which receive
 * the option text and the current value in both modes. A null from the targets step returns 1
 * before anything is saved. AddOrUpdateJob is called once, at the end.
 */
using CALSAVO.CLI.Settings;
using CALSAVO.Core;
using Spectre.Console;
using Spectre.Console.Cli;
using System.Linq;

namespace CALSAVO.CLI.Commands;

internal class EditJobCommand(CalsavoSession calsavoSession) : Command<AddEditJobSettings>
{
    private readonly CalsavoSession _calsavoSession = calsavoSession;

    public override int Execute(CommandContext context, AddEditJobSettings settings)
    {
        var job = ConfigurationLookup.Find(() => _calsavoSession.Configuration.GetJob(settings.Name));

        if (job == null)
        {
            AnsiConsole.MarkupLine($"[red]Job \"{Markup.Escape(settings.Name)}\" does not exist![/]");

            return 1;
        }

        // Interactive only when all seven options are blank. Giving any single one, for example
        // just --description, skips every prompt.
        var interactive = string.IsNullOrWhiteSpace(settings.QueryFilePath) && string.IsNullOrWhiteSpace(settings.DatabaseListNames) && string.IsNullOrWhiteSpace(settings.OutputName) && string.IsNullOrWhiteSpace(settings.Outputs) && string.IsNullOrWhiteSpace(settings.Targets) && string.IsNullOrWhiteSpace(settings.Description) && string.IsNullOrWhiteSpace(settings.Schedule);

        if (!string.IsNullOrWhiteSpace(settings.QueryFilePath))
        {
            job.QueryFilePath = settings.QueryFilePath;
        }
        else if (interactive)
        {
            job.QueryFilePath = AnsiConsole.Ask<string>("Query file path:", job.QueryFilePath);
        }

        if (!string.IsNullOrWhiteSpace(settings.DatabaseListNames))
        {
            // Split on commas and trimmed, so "a, b" becomes the two names "a" and "b".
            job.DatabaseListNames = settings.DatabaseListNames.Split(',').Select(x => x.Trim()).ToList();
        }
        else if (interactive && _calsavoSession.Configuration.GetAllDatabaseLists().Length > 0)
        {
            // Reached only when the workspace has lists. The prompt default is the current names
            // joined with ", ", and a null list counts as none.
            var current = string.Join(", ", job.DatabaseListNames ?? []);

            job.DatabaseListNames = AnsiConsole.Ask<string>("Database list names (comma-separated):", current).Split(',').Select(x => x.Trim()).ToList();
        }

        if (!string.IsNullOrWhiteSpace(settings.OutputName))
        {
            job.OutputName = settings.OutputName;
        }
        else if (interactive)
        {
            job.OutputName = AnsiConsole.Ask<string>("Output name:", job.OutputName);
        }

        if (!string.IsNullOrWhiteSpace(settings.Outputs))
        {
            job.Outputs = settings.Outputs.Split(',').Select(x => x.Trim()).ToList();
        }
        else if (interactive)
        {
            // Same split-and-trim rule as the list names. The default shows the current outputs
            // comma-joined.
            job.Outputs = AnsiConsole.Ask<string>("Outputs, comma-separated (CSV, JSON, HTML, Excel):", string.Join(", ", job.Outputs)).Split(',').Select(x => x.Trim()).ToList();
        }

        if (interactive || !string.IsNullOrWhiteSpace(settings.Targets))
        {
            // In interactive mode settings.Targets is blank, and Resolve works from the current
            // targets, or an empty list when there are none.
            var targets = TargetsInput.Resolve(settings.Targets, job.Targets ?? [], _calsavoSession.Configuration);

            if (targets == null)
            {
                // A null from Resolve means the targets were rejected. The command stops without
                // saving.
                return 1;
            }

            job.Targets = targets;
        }

        if (!string.IsNullOrWhiteSpace(settings.Description))
        {
            job.Description = settings.Description;
        }
        else if (interactive)
        {
            job.Description = AnsiConsole.Ask<string>("Description:", job.Description ?? string.Empty);
        }

        if (interactive || !string.IsNullOrWhiteSpace(settings.Schedule))
        {
            // The current schedule is passed so Resolve can keep or offer it.
            job.Schedule = ScheduleInput.Resolve(settings.Schedule, job.Schedule);
        }

        _calsavoSession.Configuration.AddOrUpdateJob(job);

        AnsiConsole.MarkupLine($"[green]Job updated successfully![/]");

        return 0;
    }
}
