/*
 * Shows all configured database servers as a table of name, type, connection string and
 * description. When no server is defined, it prints a yellow note and returns 0. Free text is
 * escaped before it reaches Spectre markup. The connection string is printed as stored.
 */
using System.Diagnostics.CodeAnalysis;
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Commands;

internal class ListServersCommand : Command
{
    private readonly CalsavoSession _calsavoSession;

    public ListServersCommand(CalsavoSession calsavoSession)
    {
        _calsavoSession = calsavoSession;
    }

    public override int Execute([NotNull] CommandContext context)
    {
        var servers = _calsavoSession.Configuration.GetAllDatabaseServers();
        if (servers.Length == 0)
        {
            AnsiConsole.MarkupLine("[yellow]No servers found.[/]");
            return 0;
        }

        var table = new Table();
        table.AddColumn("Name");
        table.AddColumn(new TableColumn("Type").Centered());
        table.AddColumn(new TableColumn("Connection String").Centered());
        table.AddColumn(new TableColumn("Description").Centered());

        foreach (var server in servers)
        {
            table.AddRow(
                Markup.Escape(server.Name),
                System.Enum.GetName(typeof(DatabaseServer.DatabaseServerType), server.ServerType) ?? string.Empty,
                Markup.Escape(server.ConnectionString ?? string.Empty),
                Markup.Escape(server.Description ?? string.Empty));
        }

        AnsiConsole.Write(table);
        return 0;
    }
}
