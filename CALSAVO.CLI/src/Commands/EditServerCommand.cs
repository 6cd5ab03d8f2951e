/*
 * Edits a stored database server. It works interactively when server type, connection string and
 * description are all blank; otherwise only those options are applied. Only interactive mode can
 * rename the server. A rename is saved as delete-then-add, after which every database list whose
 * Server equals the old name is rewritten to the new one. Validate rejects an unknown
 * --server-type before Execute runs. So the Enum.Parse in Execute sees only a prompt choice, a
 * validated option or the current type's own name. After saving, the final connection string goes
 * to AddServerCommand.WarnAboutPlainPassword.
 */
using CALSAVO.CLI.Settings;
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Services;
using Spectre.Console;
using Spectre.Console.Cli;
using System;
using System.Linq;

namespace CALSAVO.CLI.Commands
{
    internal class EditServerCommand(CalsavoSession calsavoSession) : Command<AddEditServerCommandSettings>
    {
        private readonly CalsavoSession _calsavoSession = calsavoSession;

        /// <summary>
        /// The enum's names serve both as the choices in the type prompt and as the allowed values
        /// checked in Validate.
        /// </summary>
        private string[] _serverTypeChoices = Enum.GetNames<DatabaseServer.DatabaseServerType>();

        public override int Execute(CommandContext context, AddEditServerCommandSettings settings)
        {
            var databaseServer = ConfigurationLookup.Find(() => _calsavoSession.Configuration.GetDatabaseServer(settings.Name));

            if (databaseServer == null)
            {
                AnsiConsole.MarkupLine($"[red]Server \"{Markup.Escape(settings.Name)}\" does not exist![/]");

                return 1;
            }

            // Remember the name before any edit: every database list naming the server is repointed afterwards
            var originalName = databaseServer.Name;

            // Any option turns this off, and with it the chance to rename.
            var interactive = string.IsNullOrWhiteSpace(settings.ServerType) && string.IsNullOrWhiteSpace(settings.ConnectionString) && string.IsNullOrWhiteSpace(settings.Description);

            // The name first, so a duplicate is refused before any other question
            if (interactive)
            {
                // Trimmed, so typing " prod " for a server named "prod" is no rename.
                var newServerName = AnsiConsole.Ask<string>("Server name:", originalName).Trim();

                if (newServerName != originalName)
                {
                    // The comparison ignores case but excludes the server's own name. So changing
                    // only the case, say "prod" to "Prod", is allowed through as a rename.
                    if (_calsavoSession.Configuration.GetAllDatabaseServers().Any(s => string.Equals(s.Name, newServerName, StringComparison.OrdinalIgnoreCase) && !string.Equals(s.Name, originalName, StringComparison.OrdinalIgnoreCase)))
                    {
                        AnsiConsole.MarkupLine($"[red]Server \"{Markup.Escape(newServerName)}\" already exists![/]");

                        return 1;
                    }

                    databaseServer.Name = newServerName;
                }
            }

            var serverType = settings.ServerType;

            if (string.IsNullOrWhiteSpace(serverType))
            {
                // Interactively, the current value first and pre-selected
                if (!interactive)
                {
                    // Without --server-type in option mode, the current type is kept by
                    // round-tripping its name through the parse below.
                    serverType = databaseServer.ServerType.ToString();
                }
                else
                {
                    var currentType = databaseServer.ServerType.ToString();

                    // OrderBy gives the current type key 0 and every other type 1, moving the
                    // current one to the top. The sort is stable, so the rest keep their enum
                    // order.
                    serverType = AnsiConsole.Prompt(
                        new SelectionPrompt<string>()
                            .Title("Database server [green]type[/]?")
                            .PageSize(10)
                            .MoreChoicesText("[grey](Move up and down to reveal more server types)[/]")
                            .AddChoices(_serverTypeChoices.OrderBy(t => t == currentType ? 0 : 1)));
                }
            }
            // Parse ignoring case ignores accidential errors
            databaseServer.ServerType = Enum.Parse<DatabaseServer.DatabaseServerType>(serverType, true);

            if (!string.IsNullOrWhiteSpace(settings.ConnectionString))
            {
                databaseServer.ConnectionString = settings.ConnectionString;
            }
            else if (interactive)
            {
                // The current value is the default, so pressing Enter keeps it.
                databaseServer.ConnectionString = AnsiConsole.Ask<string>("Connection string:", databaseServer.ConnectionString);
            }

            if (!string.IsNullOrWhiteSpace(settings.Description))
            {
                databaseServer.Description = settings.Description;
            }
            else if (interactive)
            {
                databaseServer.Description = AnsiConsole.Ask<string>("Description:", databaseServer.Description);
            }

            // A new name is a new server: delete the old one, then repoint the lists after the new one exists
            var configuration = _calsavoSession.Configuration;

            if (databaseServer.Name != originalName)
            {
                // Lists are matched with ==, so only lists naming the old server with exactly the
                // same case are repointed.
                configuration.DeleteDatabaseServer(originalName);
                configuration.AddOrUpdateDatabaseServer(databaseServer);

                foreach (var list in configuration.GetAllDatabaseLists().Where(l => l.Server == originalName))
                {
                    list.Server = databaseServer.Name;

                    // Each repointed list is saved and reported on its own.
                    configuration.AddOrUpdateDatabaseList(list);

                    AnsiConsole.MarkupLine($"Database list [blue]{Markup.Escape(list.Name)}[/] now uses server [blue]{Markup.Escape(databaseServer.Name)}[/]");
                }
            }
            else
            {
                // Same name: a plain update, with no database list touched.
                configuration.AddOrUpdateDatabaseServer(databaseServer);
            }

            AnsiConsole.MarkupLine($"[green]Server updated successfully![/]");

            // Runs on the final connection string, whether it came from an option, a prompt or was
            // left unchanged.
            AddServerCommand.WarnAboutPlainPassword(databaseServer.ConnectionString);

            return 0;
        }

        public override ValidationResult Validate(CommandContext context, AddEditServerCommandSettings settings)
        {
            // The check ignores case to match the ignore-case Enum.Parse in Execute. The error
            // lists each valid name on its own line.
            if (!string.IsNullOrWhiteSpace(settings.ServerType) && !_serverTypeChoices.Contains(settings.ServerType, StringComparer.OrdinalIgnoreCase))
            {
                return ValidationResult.Error("Invalid server type. Valid values are:" + Environment.NewLine + string.Join(Environment.NewLine, _serverTypeChoices));
            }

            return base.Validate(context, settings);
        }
    }
}
