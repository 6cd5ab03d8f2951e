/*
 * Starts the user interfaces and prints version information. UiSettings turns the optional
 * workspace argument into an absolute path, or into the current folder when that is a workspace,
 * and passes it on as an argument list. UiCommand runs the terminal UI with that list. GuiCommand
 * launches the desktop app and falls back to the terminal UI when the app is absent or there is no
 * desktop. VersionCommand prints a banner and a panel built from assembly attributes.
 */
using CALSAVO.Core.Workspaces;
using CALSAVO.Tui;
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;
using System.Reflection;

namespace CALSAVO.CLI.Commands;

internal class UiSettings : CommandSettings
{
    [CommandArgument(0, "[workspace]")]
    [Description("Workspace folder to open. Default: the current folder when it is a workspace, otherwise you choose one")]
    public string? Workspace { get; set; }

    /// <summary>
    /// A relative argument is resolved against the current folder, so "reports" run from /home/u
    /// becomes /home/u/reports. With no argument, the current folder is used only if
    /// Workspace.IsWorkspace accepts it; otherwise null leaves the choice to the UI.
    /// </summary>
    public string? WorkspacePath => Workspace is null
        ? CALSAVO.Core.Workspaces.Workspace.IsWorkspace(Environment.CurrentDirectory) ? Environment.CurrentDirectory : null
        : Path.GetFullPath(Workspace);

    /// <summary>
    /// Either an empty array or one path, the form TuiProgram.RunAsync takes.
    /// </summary>
    public string[] Arguments => WorkspacePath is null ? Array.Empty<string>() : new[] { WorkspacePath };
}

/// <summary>
/// Opens the terminal (text) screens.
/// </summary>
internal class UiCommand : AsyncCommand<UiSettings>
{
    public override Task<int> ExecuteAsync(CommandContext context, UiSettings settings) =>
        TuiProgram.RunAsync(settings.Arguments);
}

/// <summary>
/// Opens the desktop application with the chosen workspace.
/// Falls back to the terminal UI when the application isn't installed or there is no desktop in this session.
/// </summary>
internal class GuiCommand : AsyncCommand<UiSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, UiSettings settings)
    {
        var app = Desktop.FindApp();
        // Both a desktop session and an installed app are required. Otherwise the terminal UI
        // runs, the note explaining why is printed after it exits, and its exit code is returned.
        if (Desktop.IsAvailable && app is not null)
        {
            Desktop.StartApp(app, settings.WorkspacePath);
            AnsiConsole.MarkupLine("Opening the desktop app");
            return 0;
        }

        var result = await TuiProgram.RunAsync(settings.Arguments);
        AnsiConsole.MarkupLine(app is null
            ? "[grey]The desktop app is not installed, so the terminal UI opened instead (calsavo ui).[/]"
            : "[grey]There is no desktop in this session, so the terminal UI opened instead (calsavo ui).[/]");
        return result;
    }
}

internal class VersionCommand : Command
{
    public override int Execute(CommandContext context)
    {
        DisplayVersion();
        return 0;
    }

    private void DisplayVersion()
    {
        var assembly = typeof(VersionCommand).Assembly;
        var version = assembly.GetName().Version;
        // The fallback texts apply when the assembly lacks the product or description attribute.
        var title = assembly.GetCustomAttribute<System.Reflection.AssemblyProductAttribute>()?.Product ?? "CALSAVO CLI";
        var description = assembly.GetCustomAttribute<System.Reflection.AssemblyDescriptionAttribute>()?.Description ?? "Query Multiple Databases";

        AnsiConsole.Write(new FigletText("CALSAVO").Centered().Color(Color.Blue));

        var versionInfo = new Panel($"[bold]{title}[/]\n" +
                                   $"[grey]{description}[/]\n\n" +
                                   $"[yellow]Version:[/] [cyan]{version}[/]\n" +
                                   $"[yellow].NET:[/] [cyan]{Environment.Version}[/]\n" +
                                   $"[yellow]Platform:[/] [cyan]{Environment.OSVersion}[/]")
        {
            Border = BoxBorder.Rounded,
            Padding = new Padding(1, 1)
        };

        AnsiConsole.Write(versionInfo);
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[bold]Documentation:[/]");
        AnsiConsole.MarkupLine("  • [cyan]calsavo help[/] - Links to the documentation topics");
        AnsiConsole.MarkupLine("  • [cyan]calsavo --help[/] - List all commands");
        AnsiConsole.MarkupLine("  • [cyan]https://docs.example/docs/[/] - Full documentation");
        AnsiConsole.WriteLine();
    }
}
