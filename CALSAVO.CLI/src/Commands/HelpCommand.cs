/*
 * Prints a title, a documentation link and a rounded table of DocumentationLinks.Topics, one row
 * per topic with its title, what it covers and a clickable link. It ends with hints on reaching
 * command help and always returns 0.
 */
using CALSAVO.Core.Documentation;
using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Commands;

// What CALSAVO is and where to go next
internal class HelpCommand : Command
{
    public override int Execute(CommandContext context)
    {
        AnsiConsole.MarkupLine("[bold]CALSAVO - Query Multiple Databases[/]");
        AnsiConsole.MarkupLine("Documentation: [link=https://docs.example/docs/getting-started]https://docs.example/docs/[/]");
        AnsiConsole.WriteLine();

        var table = new Table().Border(TableBorder.Rounded);

        table.AddColumn("[bold]Topic[/]");
        table.AddColumn("[bold]Covers[/]");
        table.AddColumn("[bold]Link[/]");

        foreach (var topic in DocumentationLinks.Topics)
        {
            // Title and coverage are plain text placed inside markup, so they are escaped. The URL
            // is written into the link tag as it is.
            table.AddRow($"[cyan]{Markup.Escape(topic.Title)}[/]", Markup.Escape(topic.Covers), $"[link={topic.Url}]{topic.Url}[/]");
        }

        AnsiConsole.Write(table);

        AnsiConsole.WriteLine();
        // Points to per-command help, which this table does not cover.
        AnsiConsole.MarkupLine("Options of a command: [cyan]calsavo <command> --help[/], e.g. [cyan]calsavo add server --help[/]");
        AnsiConsole.MarkupLine("All commands: [cyan]calsavo --help[/]");

        return 0;
    }
}
