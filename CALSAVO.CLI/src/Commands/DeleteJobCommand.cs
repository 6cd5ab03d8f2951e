/*
 * Deletes a named job after checking that it exists. A null lookup, including the null from
 * ConfigurationLookup.Find for a missing configuration file, prints an error and returns 1.
 * Otherwise the job is deleted and the command returns 0.
 */
using CALSAVO.CLI.Settings;
using CALSAVO.Core;
using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Commands;

internal class DeleteJobCommand(CalsavoSession calsavoSession) : Command<DeleteCommandSettings>
{
    private readonly CalsavoSession _calsavoSession = calsavoSession;

    public override int Execute(CommandContext context, DeleteCommandSettings settings)
    {
        var job = ConfigurationLookup.Find(() => _calsavoSession.Configuration.GetJob(settings.Name));

        if (job == null)
        {
            AnsiConsole.MarkupLine($"[red]Job \"{Markup.Escape(settings.Name)}\" does not exist![/]");

            return 1;
        }

        _calsavoSession.Configuration.DeleteJob(settings.Name);

        AnsiConsole.MarkupLine($"Job deleted");

        return 0;
    }
}
