/*
 * Prints a one-line description of CALSAVO and a borderless, headerless two-column table that
 * pairs the main commands with what they do. It ignores its settings and always returns 0.
 */
using CALSAVO.CLI.Settings;
using Spectre.Console.Cli;
using Spectre.Console;

namespace CALSAVO.CLI.Commands
{
    internal class DefaultCommand : Command<DefaultCommandSettings>
    {
        public override int Execute(CommandContext context, DefaultCommandSettings settings)
        {
            AnsiConsole.MarkupLine("[bold deepskyblue1]CALSAVO[/] [bold]Query Multiple Databases[/]: one SQL query on many databases, one merged result.");
            AnsiConsole.WriteLine();

            var table = new Table().NoBorder().HideHeaders();

            // With no borders, a right padding of 3 is the only gap between the command column and
            // the description column.
            table.AddColumn(new TableColumn(string.Empty).PadRight(3));
            table.AddColumn(string.Empty);

            // Both cells are parsed as Spectre markup, which is why some descriptions carry [grey]
            // tags. A literal square bracket in new text would need escaping.
            table.AddRow("[deepskyblue1]calsavo gui[/]", "Desktop app, or the terminal UI where there is no desktop (SSH)");
            table.AddRow("[deepskyblue1]calsavo ui[/]", "Terminal UI: everything the desktop app does, in the terminal");
            table.AddRow("[deepskyblue1]calsavo init[/]", "Create a workspace in the current folder");
            table.AddRow("[deepskyblue1]calsavo add server[/]", "Add a database server, [grey]calsavo browse servers[/] finds them");
            table.AddRow("[deepskyblue1]calsavo add list[/]", "Choose databases of a server");
            table.AddRow("[deepskyblue1]calsavo add job[/]", "A query, the lists it runs on, outputs and targets");
            table.AddRow("[deepskyblue1]calsavo run job[/]", "Run a job, [grey]--show[/] shows the result");
            table.AddRow("[deepskyblue1]calsavo --help[/]", "All commands");

            // Nothing is written until the table is complete, so the rows appear together under
            // the heading line.
            AnsiConsole.Write(table);

            return 0;
        }
    }
}
