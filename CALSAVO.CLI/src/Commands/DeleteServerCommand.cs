/*
 * Deletes a named database server after checking that it exists. A null lookup, which includes a
 * missing configuration file, prints an error and returns 1. Otherwise the server is removed and 0
 * is returned.
 */
using CALSAVO.CLI.Settings;
using CALSAVO.Core;
using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Commands;

internal class DeleteServerCommand(CalsavoSession calsavoSession) : Command<DeleteCommandSettings>
{
    private readonly CalsavoSession _calsavoSession = calsavoSession;

    public override int Execute(CommandContext context, DeleteCommandSettings settings)
    {
        var server = ConfigurationLookup.Find(() => _calsavoSession.Configuration.GetDatabaseServer(settings.Name));

        if (server == null)
        {
            AnsiConsole.MarkupLine($"[red]Server \"{Markup.Escape(settings.Name)}\" does not exist![/]");

            return 1;
        }

        _calsavoSession.Configuration.DeleteDatabaseServer(settings.Name);

        AnsiConsole.MarkupLine($"Server deleted");

        return 0;
    }
}
