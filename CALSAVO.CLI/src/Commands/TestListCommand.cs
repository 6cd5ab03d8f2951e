/*
 * Resolves a database list by name, then the server that list names, and asks ConnectionChecks to
 * preview which databases the list selects on that server. A spinner shows while the preview runs.
 * Afterwards each database name is printed, followed by the result message in green or yellow. The
 * exit code is 0 only when the preview succeeded.
 */
using CALSAVO.CLI.Settings;
using CALSAVO.Core;
using static CALSAVO.Core.Models.Configuration.DatabaseList;
using static CALSAVO.Core.Models.Configuration.DatabaseServer;
using CALSAVO.Core.Workspaces;

using Spectre.Console;
using Spectre.Console.Cli;

using System.Diagnostics.CodeAnalysis;

namespace CALSAVO.CLI.Commands
{
    internal class TestListCommand : AsyncCommand<DeleteCommandSettings>
    {
        private readonly CalsavoSession _calsavoSession;
        private readonly ConnectionChecks _checks;

        public TestListCommand(CalsavoSession calsavoSession, ConnectionChecks checks)
        {
            _calsavoSession = calsavoSession;
            _checks = checks;
        }

        public override async Task<int> ExecuteAsync([NotNull] CommandContext context, [NotNull] DeleteCommandSettings settings)
        {
            var list = ConfigurationLookup.Find(() => _calsavoSession.Configuration.GetDatabaseList(settings.Name));
            if (list is null)
            {
                AnsiConsole.MarkupLine($"[red]Database list \"{Markup.Escape(settings.Name)}\" does not exist![/] Use 'calsavo list lists' to see available lists.");
                return 1;
            }

            // The list refers to its server by name, so this lookup can fail even when the list
            // exists.
            var server = ConfigurationLookup.Find(() => _calsavoSession.Configuration.GetDatabaseServer(list.Server));
            if (server is null)
            {
                AnsiConsole.MarkupLine($"[red]Server \"{Markup.Escape(list.Server)}\" of list \"{Markup.Escape(list.Name)}\" does not exist![/]");
                return 1;
            }

            var preview = await AnsiConsole.Status()
                .StartAsync($"Connecting to {Markup.Escape(server.Name)}...", _ => _checks.PreviewListAsync(list, server));

            foreach (var name in preview.Databases)
            {
                // Names are written with WriteLine, not as markup, so brackets in a database name
                // print as they are.
                AnsiConsole.WriteLine(name);
            }

            AnsiConsole.MarkupLine(preview.Succeeded ? $"[green]{Markup.Escape(preview.Message)}[/]" : $"[yellow]{Markup.Escape(preview.Message)}[/]");

            return preview.Succeeded ? 0 : 1;
        }
    }
}
