/*
 * Adds a database server to the session configuration, taking type, connection string and
 * description from the settings and prompting for any that are blank. Validate runs before Execute
 * and rejects a server type that is not a DatabaseServerType name, ignoring case. After the server
 * is stored, WarnAboutPlainPassword inspects its connection string and may print a warning, which
 * leaves the exit code at 0.
 */
using CALSAVO.CLI.Settings;
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using static CALSAVO.Core.Models.Configuration.DatabaseServer;
using CALSAVO.Core.Secrets;
using CALSAVO.Core.Workspaces;

using Spectre.Console;
using Spectre.Console.Cli;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace CALSAVO.CLI.Commands
{
    internal class AddServerCommand : Command<AddEditServerCommandSettings>
    {
        private readonly CalsavoSession _calsavoSession;
        /// <summary>
        /// Enum member names, used both as the prompt choices and as the accepted values in
        /// Validate.
        /// </summary>
        private string[] _serverTypeChoices = Enum.GetNames<DatabaseServerType>();

        public AddServerCommand(CalsavoSession calsavoSession)
        {
            _calsavoSession = calsavoSession;
        }

        public override int Execute(CommandContext context, AddEditServerCommandSettings settings)
        {
            var server = new DatabaseServer();

            server.Name = settings.Name;

            var serverTypeStr = !string.IsNullOrWhiteSpace(settings.ServerType)
                ? settings.ServerType
                : AnsiConsole.Prompt(
                    new SelectionPrompt<string>()
                        .Title("Database server [green]type[/]?")
                        .PageSize(10)
                        .MoreChoicesText("[grey](Move up and down to reveal more server types)[/]")
                        .AddChoices(_serverTypeChoices));

            // Parsing ignores case, matching the case-insensitive check in Validate, so any
            // spelling that passed there parses here.
            server.ServerType = Enum.Parse<DatabaseServerType>(serverTypeStr, true);

            if (!string.IsNullOrWhiteSpace(settings.ConnectionString))
            {
                server.ConnectionString = settings.ConnectionString;
            }
            else
            {
                server.ConnectionString = AnsiConsole.Ask<string>("Connection string:");
            }

            if (!string.IsNullOrWhiteSpace(settings.Description))
            {
                server.Description = settings.Description;
            }
            else
            {
                // The empty default lets the user press Enter to skip the description.
                server.Description = AnsiConsole.Ask<string>("Description:", string.Empty);
            }

            _calsavoSession.Configuration.AddOrUpdateDatabaseServer(server);

            AnsiConsole.MarkupLine($"[green]Server added successfully![/]");

            // Runs after saving, so the server is stored even when the warning is shown.
            WarnAboutPlainPassword(server.ConnectionString);

            return 0;
        }

        /// <summary>
        /// Spells out where a password stored in the connection string would end
        /// up: in the workspace file, and through there in Git.
        /// </summary>
        internal static void WarnAboutPlainPassword(string connectionString)
        {
            if (SecretReference.ContainsPlainPassword(connectionString))
            {
                // Only the advice text is escaped, so the Warning prefix keeps its yellow markup
                // while the rest prints literally.
                AnsiConsole.MarkupLine("[yellow]Warning:[/] " + Markup.Escape(
                    "The connection string contains a password in plain text. It is saved in the "
                    + "workspace and ends up in Git if the workspace is committed. Prefer "
                    + "Password={secret:name} with the value stored on this machine (calsavo secret set name), "
                    + "or integrated security."));
            }
        }

        public override ValidationResult Validate([NotNull] CommandContext context, [NotNull] AddEditServerCommandSettings settings)
        {
            // A blank type passes here because Execute then prompts for one; a given type must
            // equal one of the names, ignoring case, and the error lists every valid name on its
            // own line.
            if (!string.IsNullOrWhiteSpace(settings.ServerType) && !_serverTypeChoices.Contains(settings.ServerType, StringComparer.OrdinalIgnoreCase))
            {
                return ValidationResult.Error(
                    $"Invalid server type. Valid values are:{Environment.NewLine}{String.Join(Environment.NewLine, _serverTypeChoices)}");
            }

            return base.Validate(context, settings);
        }
    }
}
