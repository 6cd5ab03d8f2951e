/*
 * Command-line settings for plugin install: one required path argument, and a -y/--yes flag that
 * skips the confirmation prompt.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Commands;

internal class PluginInstallSettings : CommandSettings
{
    [Description("Install without asking, also when the plugin is already installed")]
    [CommandOption("-y|--yes")]
    public bool Yes { get; set; }

    [Description("Plugin folder or .zip file with plugin.json")]
    [CommandArgument(0, "<path>")]
    public string Path { get; set; } = string.Empty;
}
