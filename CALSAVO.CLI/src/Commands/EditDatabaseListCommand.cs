/*
 * Updates an existing database list from command-line options. Server, description, filter type
 * and filter each change only when given non-blank, so omitted options keep their stored values.
 * The filter type is parsed case-insensitively into DatabaseList.FilterType. The merged list is
 * then checked by WorkspaceEditor.ValidateList before AddOrUpdateDatabaseList saves it. Any
 * failure returns 1 before the save call.
 */
using CALSAVO.CLI.Settings;
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Workspaces;
using Spectre.Console;
using Spectre.Console.Cli;
using System;

namespace CALSAVO.CLI.Commands;

internal class EditDatabaseListCommand(CalsavoSession calsavoSession) : Command<AddEditDatabaseListSettings>
{
    private readonly CalsavoSession _calsavoSession = calsavoSession;

    public override int Execute(CommandContext context, AddEditDatabaseListSettings settings)
    {
        var databaseList = ConfigurationLookup.Find(() => _calsavoSession.Configuration.GetDatabaseList(settings.Name));

        if (databaseList == null)
        {
            // Plain text, not markup, unlike the other error messages in this command's siblings.
            AnsiConsole.WriteLine($"Database list {settings.Name} does not exist!");

            return 1;
        }

        if (!string.IsNullOrWhiteSpace(settings.Server))
        {
            databaseList.Server = settings.Server;
        }

        if (!string.IsNullOrWhiteSpace(settings.Description))
        {
            databaseList.Description = settings.Description;
        }

        if (!string.IsNullOrWhiteSpace(settings.FilterType))
        {
            // Parse ignoring case ignores accidential errors
            if (Enum.TryParse<DatabaseList.FilterType>(settings.FilterType, true, out var filterType))
            {
                databaseList.Type = filterType;
            }
            else
            {
                // An unknown name stops here, before validation or saving; the earlier option
                // changes are applied only to the in-memory list.
                AnsiConsole.WriteLine($"Invalid filter type {settings.FilterType}!");

                return 1;
            }
        }

        if (!string.IsNullOrWhiteSpace(settings.Filter))
        {
            databaseList.Filter = settings.Filter;
        }

        // Checked only after every option is applied, so stored and new values are validated
        // together. A non-null result is the error message to show.
        var listError = WorkspaceEditor.ValidateList(databaseList);

        if (listError != null)
        {
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(listError)}[/]");

            return 1;
        }

        _calsavoSession.Configuration.AddOrUpdateDatabaseList(databaseList);

        AnsiConsole.MarkupLine($"[green]Database list updated successfully![/]");

        return 0;
    }

    public override ValidationResult Validate(CommandContext context, AddEditDatabaseListSettings settings)
    {
        // Adds no checks of its own. Filter type and list consistency are checked in Execute
        // instead.
        return base.Validate(context, settings);
    }
}
