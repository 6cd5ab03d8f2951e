/*
 * Prints every configured database list as a table with one row per list. When there are none, it
 * prints a yellow note and still exits with 0. Missing server, filter and description values
 * become empty cells. Text is passed through Markup.Escape, so square brackets in names or filters
 * print as written instead of being read as Spectre markup.
 */
using System.Diagnostics.CodeAnalysis;
using CALSAVO.CLI.Settings;
using CALSAVO.Core;
using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Commands;

internal class ListDatabaseListsCommand : Command<BaseCommandSettings>
{
    private readonly CalsavoSession _calsavoSession;

    public ListDatabaseListsCommand(CalsavoSession calsavoSession)
    {
        _calsavoSession = calsavoSession;
    }

    public override int Execute([NotNull] CommandContext context, [NotNull] BaseCommandSettings settings)
    {
        var lists = _calsavoSession.Configuration.GetAllDatabaseLists();
        if (lists.Length == 0)
        {
            AnsiConsole.MarkupLine("[yellow]No database lists found.[/]");
            return 0;
        }

        var table = new Table();
        table.AddColumn("Name");
        table.AddColumn(new TableColumn("Server").Centered());
        table.AddColumn(new TableColumn("Filter Type").Centered());
        table.AddColumn(new TableColumn("Filter").Centered());
        table.AddColumn(new TableColumn("Description").Centered());

        foreach (var dbList in lists)
        {
            // Type is an enum, so its name needs no escaping, unlike the free-text fields.
            table.AddRow(
                Markup.Escape(dbList.Name),
                Markup.Escape(dbList.Server ?? string.Empty),
                dbList.Type.ToString(),
                Markup.Escape(dbList.Filter ?? string.Empty),
                Markup.Escape(dbList.Description ?? string.Empty));
        }

        AnsiConsole.Write(table);
        return 0;
    }
}
