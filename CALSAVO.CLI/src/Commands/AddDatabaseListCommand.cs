/*
 * Adds a named database list to the session configuration, taking values from the settings and
 * prompting for any left blank. Validate runs first and rejects an unknown filter type. Execute
 * then requires an existing server, checks the server name, picks the filter type and asks for a
 * filter whose prompt depends on that type. It stores the list only after
 * WorkspaceEditor.ValidateList reports no error; each failure prints a message and returns exit
 * code 1.
 */
using CALSAVO.CLI.Settings;
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using static CALSAVO.Core.Models.Configuration.DatabaseList;
using static CALSAVO.Core.Models.Configuration.DatabaseServer;
using static CALSAVO.Core.Models.Configuration.Target;
using CALSAVO.Core.Workspaces;

using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;

namespace CALSAVO.CLI.Commands
{
    internal class AddDatabaseListCommand : Command<AddEditDatabaseListSettings>
    {
        private readonly CalsavoSession _calsavoSession;
        /// <summary>
        /// Enum member names of FilterType, shared by the selection prompt in Execute and the name
        /// check in Validate so both accept the same set.
        /// </summary>
        private string[] _filterTypeChoices = Enum.GetNames<FilterType>();

        public AddDatabaseListCommand(CalsavoSession calsavoSession)
        {
            _calsavoSession = calsavoSession;
        }

        public override int Execute(CommandContext context, AddEditDatabaseListSettings settings)
        {
            var databaseList = new DatabaseList
            {
                Name = settings.Name,
                Server = settings.Server,
                Description = settings.Description,
                Filter = settings.Filter
            };

            var servers = _calsavoSession.Configuration.GetAllDatabaseServers();

            // Checked before any prompt, so with no servers the user is asked nothing and is shown
            // the command that adds one.
            if (servers.Length == 0)
            {
                AnsiConsole.WriteLine("There are no servers. Add at least one:");
                AnsiConsole.WriteLine("calsavo add server <name>");
                return 1;
            }

            if (string.IsNullOrWhiteSpace(databaseList.Server))
            {
                databaseList.Server = AnsiConsole.Ask<string>("Server name:");
            }

            // The match is case-sensitive: with a server named "Prod", entering "prod" fails here.
            if (!servers.Select(x => x.Name).Contains(databaseList.Server))
            {
                AnsiConsole.WriteLine("Server with name \"" + databaseList.Server + "\" does not exist.");
                return 1;
            }

            var filterTypeStr = !string.IsNullOrWhiteSpace(settings.FilterType)
                ? settings.FilterType
                : AnsiConsole.Prompt(
                    new SelectionPrompt<string>()
                        .Title("Filter [green]type[/]?")
                        .PageSize(10)
                        .MoreChoicesText("[grey](Move up and down to reveal more server types)[/]")
                        .AddChoices(_filterTypeChoices));

            // Parsing ignores case, so an option value "regex" yields FilterType.Regex; names
            // outside the enum never reach this line because Validate rejected them.
            databaseList.Type = Enum.Parse<FilterType>(filterTypeStr, true);

            if (string.IsNullOrWhiteSpace(settings.Filter))
            {
                if (databaseList.Type == FilterType.Regex)
                {
                    databaseList.Filter = AnsiConsole.Ask<string>("Regex pattern:");
                }
                else
                {
                    databaseList.Filter = AnsiConsole.Ask<string>("Comma delimited database list:");
                }
            }

            if (string.IsNullOrWhiteSpace(settings.Description))
            {
                // The empty default lets the user press Enter to leave the description blank.
                databaseList.Description = AnsiConsole.Ask<string>("Description:", string.Empty);
            }

            var validationError = WorkspaceEditor.ValidateList(databaseList);
            // ValidateList returns null when the list is acceptable and a message otherwise; the
            // message is escaped because square brackets in it would be read as markup.
            if (validationError != null)
            {
                AnsiConsole.MarkupLine($"[red]{Markup.Escape(validationError)}[/]");
                return 1;
            }

            // The configuration is only changed here; every earlier return leaves it as it was.
            _calsavoSession.Configuration.AddOrUpdateDatabaseList(databaseList);

            AnsiConsole.MarkupLine($"[green]Database list added successfully![/]");

            return 0;
        }

        public override ValidationResult Validate(CommandContext context, AddEditDatabaseListSettings settings)
        {
            if (!string.IsNullOrWhiteSpace(settings.FilterType) && !_filterTypeChoices.Contains(settings.FilterType, StringComparer.OrdinalIgnoreCase))
            {
                return ValidationResult.Error(
                    $"Invalid filter type. Valid values are \"ExactMatch\" or \"Regex\"");
            }

            return base.Validate(context, settings);
        }
    }
}
