/*
 * Lists every configured job in an eight-column table. An empty configuration gives a yellow note
 * and exit code 0. Missing values become empty cells. List-valued fields are joined with ", ", so
 * a job with the database lists A and B shows "A, B". Each cell is escaped after joining, so
 * brackets inside any name print literally.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using CALSAVO.CLI.Settings;
using CALSAVO.Core;
using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Commands;

internal class ListJobsCommand : Command<BaseCommandSettings>
{
    private readonly CalsavoSession _calsavoSession;

    public ListJobsCommand(CalsavoSession calsavoSession)
    {
        _calsavoSession = calsavoSession;
    }

    public override int Execute([NotNull] CommandContext context, [NotNull] BaseCommandSettings settings)
    {
        var jobs = _calsavoSession.Configuration.GetAllJobs();
        if (jobs.Length == 0)
        {
            AnsiConsole.MarkupLine("[yellow]No jobs found.[/]");
            return 0;
        }

        var table = new Table();
        table.AddColumn("Name");
        table.AddColumn(new TableColumn("Query File").Centered());
        table.AddColumn(new TableColumn("Database Lists").Centered());
        table.AddColumn(new TableColumn("Output").Centered());
        table.AddColumn(new TableColumn("Outputs").Centered());
        table.AddColumn(new TableColumn("Targets").Centered());
        table.AddColumn(new TableColumn("Schedule").Centered());
        table.AddColumn(new TableColumn("Description").Centered());

        foreach (var job in jobs)
        {
            table.AddRow(
                Markup.Escape(job.Name),
                Markup.Escape(job.QueryFilePath ?? string.Empty),
                Markup.Escape(job.DatabaseListNames != null ? string.Join(", ", job.DatabaseListNames) : string.Empty),
                Markup.Escape(job.OutputName ?? string.Empty),
                Markup.Escape(string.Join(", ", job.Outputs ?? new List<string>())),
                Markup.Escape(string.Join(", ", job.Targets ?? new List<string>())),
                Markup.Escape(job.Schedule ?? string.Empty),
                Markup.Escape(job.Description ?? string.Empty));
        }

        AnsiConsole.Write(table);
        return 0;
    }
}
