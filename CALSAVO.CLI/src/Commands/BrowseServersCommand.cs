/*
 * Finds database servers, either as database files in a given folder or by searching this computer
 * and, with --network, the local subnet. It then prints a table of them and a ready-made "calsavo
 * add server" command for each one. The folder branch collects results in one call to
 * ServerDiscovery.FindFiles. The search branch streams results from DiscoverAsync into the same
 * list under a status spinner. There, Ctrl+C cancels the token instead of ending the process, so
 * whatever was found before cancellation is still listed. Suggested names are made unique against
 * the configured servers and against each other before any command is printed.
 */
using CALSAVO.CLI.Settings;
using CALSAVO.Core;
using CALSAVO.Core.Services.Discovery;
using CALSAVO.Core.Workspaces;
using Spectre.Console;
using Spectre.Console.Cli;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CALSAVO.CLI.Commands;

internal class BrowseServersCommand(CalsavoSession calsavoSession) : AsyncCommand<BrowseServersSettings>
{
    private readonly CalsavoSession _calsavoSession = calsavoSession;

    public override async Task<int> ExecuteAsync(CommandContext context, BrowseServersSettings settings)
    {
        // Both branches fill this list and the code after them reads it. In the search branch it
        // keeps every server streamed before a cancellation.
        var found = new List<DiscoveredServer>();

        if (settings.Folder != null)
        {
            // A read-only copy on a network share, a backup folder: find database files, no account needed
            if (!Directory.Exists(settings.Folder))
            {
                AnsiConsole.MarkupLine($"[red]Folder \"{Markup.Escape(settings.Folder)}\" does not exist[/]");

                // Exit code 1 for a missing folder, and no search is attempted.
                return 1;
            }

            found.AddRange(ServerDiscovery.FindFiles(settings.Folder));
        }
        else
        {
            // Disposed when the else block ends, after the finally block has already removed the
            // handler that uses it.
            using var cts = new CancellationTokenSource();

            // Ctrl+C ends the search and keeps what is found, rather than killing calsavo
            ConsoleCancelEventHandler onCancel = (_, e) => { e.Cancel = true; cts.Cancel(); };

            // Removed again in finally, so a later Ctrl+C does not reach this command's disposed
            // token source.
            Console.CancelKeyPress += onCancel;

            try
            {
                await AnsiConsole.Status().StartAsync(
                    settings.Network ? "Searching this computer and the local network..." : "Searching this computer...",
                    async ctx =>
                    {
                        await foreach (var server in new ServerDiscovery().DiscoverAsync(
                            new ServerDiscoveryOptions { ScanLocalSubnet = settings.Network }, cts.Token))
                        {
                            found.Add(server);

                            ctx.Status($"Searching... {found.Count} found");
                        }
                    });
            }
            catch (OperationCanceledException)
            {
                // Reached when cancellation stops the enumeration. Execution falls through and
                // prints what was collected up to that point.
                AnsiConsole.MarkupLine("[yellow]Search cancelled[/]");
            }
            finally
            {
                Console.CancelKeyPress -= onCancel;
            }
        }

        if (found.Count == 0)
        {
            // The hint about --network appears only when the search was local-only. The folder
            // branch gets its own message.
            AnsiConsole.MarkupLine(settings.Folder != null
                ? "No database files found in the folder"
                : "No servers found" + (settings.Network ? string.Empty : ". Add --network to search the local network too"));

            // Finding nothing still counts as success.
            return 0;
        }

        var table = new Table().Border(TableBorder.Rounded);

        table.AddColumn("Type");
        table.AddColumn("Address");
        table.AddColumn("Version");
        table.AddColumn("Found by");

        foreach (var server in found)
        {
            // Every cell is escaped because Spectre reads square brackets as markup. A null
            // version becomes an empty cell.
            table.AddRow(Markup.Escape(CALSAVO.Core.Models.Configuration.ServerTypeInfo.Describe(server.ServerType)), Markup.Escape(server.Address), Markup.Escape(server.Version ?? string.Empty), Markup.Escape(server.Source));
        }

        AnsiConsole.Write(table);

        // Ready-made commands: the user only confirms the names and supplies the credentials
        AnsiConsole.MarkupLine("Add a server with one of these commands:");

        // Starts from the configured server names and grows inside the loop, so each printed name
        // is checked against earlier printed names too.
        var usedNames = _calsavoSession.Configuration.GetAllDatabaseServers().Select(s => s.Name).ToList();

        foreach (var server in found)
        {
            var name = WorkspaceEditor.UniqueName(server.SuggestedName, usedNames);

            // Without this, two discoveries with the same suggested name, such as two local
            // instances, would produce commands that add the same server name twice.
            usedNames.Add(name);

            // Plain WriteLine, not markup, so the command prints exactly as it should be copied.
            AnsiConsole.WriteLine($"calsavo add server {name} --server-type {server.ServerType} --connection-string \"{server.ConnectionString}\" --description \"{server.SuggestedDescription}\"");
        }

        if (found.Any(s => s.NeedsCredentials))
        {
            AnsiConsole.MarkupLine("[grey]Check the user names, then save each password with calsavo secret set <name>.[/]");
        }

        return 0;
    }
}
