/*
 * Looks up a server by name and asks ConnectionChecks to test a connection to it while a status
 * spinner runs. It prints the result message in green on success or red on failure. Exit code 1
 * covers both an unknown server name and a failed connection.
 */
using CALSAVO.CLI.Settings;
using CALSAVO.Core;
using static CALSAVO.Core.Models.Configuration.DatabaseServer;
using CALSAVO.Core.Workspaces;

using Spectre.Console;
using Spectre.Console.Cli;

using System.Diagnostics.CodeAnalysis;

namespace CALSAVO.CLI.Commands
{
    internal class TestServerCommand : AsyncCommand<DeleteCommandSettings>
    {
        private readonly CalsavoSession _calsavoSession;
        private readonly ConnectionChecks _checks;

        public TestServerCommand(CalsavoSession calsavoSession, ConnectionChecks checks)
        {
            _calsavoSession = calsavoSession;
            _checks = checks;
        }

        public override async Task<int> ExecuteAsync([NotNull] CommandContext context, [NotNull] DeleteCommandSettings settings)
        {
            var server = ConfigurationLookup.Find(() => _calsavoSession.Configuration.GetDatabaseServer(settings.Name));
            if (server is null)
            {
                AnsiConsole.MarkupLine($"[red]Server \"{Markup.Escape(settings.Name)}\" does not exist![/] Use 'calsavo list servers' to see available servers.");
                return 1;
            }

            var result = await AnsiConsole.Status()
                .StartAsync($"Connecting to {Markup.Escape(server.Name)}...", _ => _checks.TestServerAsync(server));

            // The message is escaped because it is text from the check, and brackets in it would
            // otherwise be read as markup.
            AnsiConsole.MarkupLine(result.Succeeded ? $"[green]{Markup.Escape(result.Message)}[/]" : $"[red]{Markup.Escape(result.Message)}[/]");

            return result.Succeeded ? 0 : 1;
        }
    }
}
