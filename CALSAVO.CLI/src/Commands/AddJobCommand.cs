/*
 * Creates a job from the settings, asking interactively for each value left blank: query file
 * path, database lists, output name, output formats and description. Targets come from
 * TargetsInput.Resolve and the schedule from ScheduleInput.Resolve. The job is stored only after
 * all of these steps complete; having no database lists to choose from, or unresolved targets,
 * ends the command with exit code 1.
 */
using CALSAVO.CLI.Settings;
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using static CALSAVO.Core.Models.Configuration.Job;

using Spectre.Console;
using Spectre.Console.Cli;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace CALSAVO.CLI.Commands
{
    internal class AddJobCommand : Command<AddEditJobSettings>
    {
        private readonly CalsavoSession _calsavoSession;

        public AddJobCommand(CalsavoSession calsavoSession)
        {
            _calsavoSession = calsavoSession;
        }

        public override int Execute([NotNull] CommandContext context, [NotNull] AddEditJobSettings settings)
        {
            // Name always comes from the settings argument; every other field may be prompted.
            var job = new Job
            {
                Name = settings.Name
            };

            if (string.IsNullOrWhiteSpace(settings.QueryFilePath))
            {
                job.QueryFilePath = AnsiConsole.Ask<string>("Query file path:");
            }
            else
            {
                job.QueryFilePath = settings.QueryFilePath;
            }

            if (string.IsNullOrWhiteSpace(settings.DatabaseListNames))
            {
                var databaseLists = _calsavoSession.Configuration.GetAllDatabaseLists();

                // With no lists there is nothing to select, so the command stops before prompting.
                if (databaseLists.Length == 0)
                {
                    AnsiConsole.MarkupLine("[red]No database lists found. Create one first using 'add list'[/]");
                    return 1;
                }

                var selectedLists = AnsiConsole.Prompt(
                    new MultiSelectionPrompt<string>()
                        .Title("Select [green]database lists[/]:")
                        .PageSize(10)
                        .MoreChoicesText("[grey](Move up and down to reveal more lists)[/]")
                        .InstructionsText("[grey](Press [blue]<space>[/] to toggle, [green]<enter>[/] to accept)[/]")
                        .AddChoices(databaseLists.Select(x => x.Name)));

                // Only names offered in the prompt can be chosen, so each stored name is one of
                // the lists that existed at that moment.
                job.DatabaseListNames = selectedLists.ToList();
            }
            else
            {
                // Names from the option are split on commas and trimmed, so "Sales, HR" gives
                // "Sales" and "HR".
                job.DatabaseListNames = settings.DatabaseListNames.Split(',').Select(x => x.Trim()).ToList();
            }

            if (string.IsNullOrWhiteSpace(settings.OutputName))
            {
                job.OutputName = AnsiConsole.Ask<string>("Output name:");
            }
            else
            {
                job.OutputName = settings.OutputName;
            }

            if (string.IsNullOrWhiteSpace(settings.Outputs))
            {
                var outputsInput = AnsiConsole.Ask<string>("Outputs, comma-separated (CSV, JSON, HTML, Excel):");
                // Empty pieces are kept by this splitting, so "CSV,,JSON" yields three entries,
                // the middle one empty.
                job.Outputs = outputsInput.Split(',').Select(x => x.Trim()).ToList();
            }
            else
            {
                job.Outputs = settings.Outputs.Split(',').Select(x => x.Trim()).ToList();
            }

            var targets = TargetsInput.Resolve(settings.Targets, Array.Empty<string>(), _calsavoSession.Configuration);
            // A null result stops the command with exit code 1 before the job is stored.
            if (targets == null)
            {
                return 1;
            }

            job.Targets = targets;

            if (string.IsNullOrWhiteSpace(settings.Description))
            {
                job.Description = AnsiConsole.Ask<string>("Description (optional):", string.Empty);
            }
            else
            {
                job.Description = settings.Description;
            }

            // The job is new, so no current schedule is passed.
            job.Schedule = ScheduleInput.Resolve(settings.Schedule, current: null);

            _calsavoSession.Configuration.AddOrUpdateJob(job);

            AnsiConsole.MarkupLine($"[green]Job added successfully![/]");

            return 0;
        }
    }
}
