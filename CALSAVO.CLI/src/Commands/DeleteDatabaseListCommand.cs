/*
 * Deletes a named database list after checking that it exists. A null result, including the null
 * ConfigurationLookup.Find returns when the configuration file is missing, prints an error and
 * returns 1. Otherwise DeleteDatabaseList runs and 0 is returned.
 */
using CALSAVO.CLI.Settings;
using CALSAVO.Core;
using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Commands;

internal class DeleteDatabaseListCommand(CalsavoSession calsavoSession) : Command<DeleteCommandSettings>
{
    private readonly CalsavoSession _calsavoSession = calsavoSession;

    public override int Execute(CommandContext context, DeleteCommandSettings settings)
    {
        var databaseList = ConfigurationLookup.Find(() => _calsavoSession.Configuration.GetDatabaseList(settings.Name));

        if (databaseList == null)
        {
            AnsiConsole.MarkupLine($"[red]Database list \"{Markup.Escape(settings.Name)}\" does not exist![/]");

            return 1;
        }

        _calsavoSession.Configuration.DeleteDatabaseList(settings.Name);

        AnsiConsole.MarkupLine($"Database list deleted");

        return 0;
    }
}
