/*
 * Carries one required positional name; TestListCommand and TestServerCommand read it too.
 */
using Spectre.Console.Cli;

using System.ComponentModel;

namespace CALSAVO.CLI.Settings;

internal class DeleteCommandSettings : CommandSettings
{
    [Description("Name of the object to delete")]
    [CommandArgument(0, "<name>")]
    public string Name { get; set; } = default!;
}
