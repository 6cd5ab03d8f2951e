/*
 * Three commands share a PluginCatalog: list, install and remove. List prints each loaded plugin,
 * then the plugins that failed to load and the plugins folder. Install first inspects the package
 * to show its manifest and a warning, asks for consent unless --yes is given, and only then hands
 * the path to PluginInstaller. Remove also goes through PluginInstaller. Each command reports
 * errors in red and returns 1.
 */
using System.Diagnostics.CodeAnalysis;
using CALSAVO.CLI.Settings;
using CALSAVO.Core.Plugins;
using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Commands;

internal class PluginListCommand : Command
{
    public PluginListCommand(PluginCatalog catalog)
    {
        _catalog = catalog;
    }

    private readonly PluginCatalog _catalog;

    public override int Execute([NotNull] CommandContext context)
    {
        Table table = new Table();
        table.AddColumn("Name");
        table.AddColumn("Origin");
        table.AddColumn("Version");
        table.AddColumn("Adds");
        table.AddColumn("Description");

        foreach (PluginListing plugin in _catalog.List())
        {
            table.AddRow(
                Markup.Escape(plugin.Name),
                plugin.Official ? "[green]Official[/]" : "[yellow]Custom[/]",
                Markup.Escape(plugin.Version),
                Markup.Escape(plugin.UsedAs),
                Markup.Escape(plugin.Description ?? string.Empty));
        }

        AnsiConsole.Write(table);

        // The table already shows the loaded plugins, so these lines name each folder that failed
        // to load and give its error.
        foreach (BrokenPlugin broken in _catalog.Broken)
        {
            AnsiConsole.MarkupLine("[red]Not loaded:[/] " + Markup.Escape(broken.Directory) + ": " + Markup.Escape(broken.Error));
        }

        AnsiConsole.MarkupLine("Plugins folder: " + Markup.Escape(_catalog.Directory));
        // Any plugin that failed to load makes the listing exit with 1, even though the table
        // printed.
        return _catalog.Broken.Count == 0 ? 0 : 1;
    }
}

internal class PluginInstallCommand : Command<PluginInstallSettings>
{
    public PluginInstallCommand(PluginCatalog catalog)
    {
        _catalog = catalog;
    }

    private readonly PluginCatalog _catalog;

    public override int Execute([NotNull] CommandContext context, [NotNull] PluginInstallSettings settings)
    {
        PluginManifest? manifest = null;

        try
        {
            // Inspect reads the manifest without installing anything, so the user sees the name,
            // version and kind before agreeing.
            manifest = PluginInstaller.Inspect(settings.Path);
        }
        catch (System.Exception e) when (e is System.IO.IOException || e is System.IO.InvalidDataException || e is System.UnauthorizedAccessException || e is System.Text.Json.JsonException)
        {
            AnsiConsole.MarkupLine("[red]" + Markup.Escape(e.Message) + "[/]");
            return 1;
        }

        // Lookup by manifest name decides whether the prompt says install or replace.
        InstalledPlugin? overwritten = _catalog.Find(manifest.Name);

        AnsiConsole.MarkupLine("Plugin [blue]" + Markup.Escape(manifest.Name) + "[/] " + Markup.Escape(manifest.Version) + " (" + (manifest.IsOutput ? "output" : "target") + ")" + (manifest.Author != null ? " by " + Markup.Escape(manifest.Author) : string.Empty));
        if (!string.IsNullOrWhiteSpace(manifest.Description))
        {
            AnsiConsole.MarkupLine(Markup.Escape(manifest.Description!));
        }
        AnsiConsole.MarkupLine("[yellow]A plugin is a program that runs with your permissions whenever a job uses it. Install plugins only from sources you trust.[/]");

        // --yes skips the prompt entirely, including when it would replace an existing version.
        if (!settings.Yes)
        {
            // Without an interactive console, a prompt could not be answered, so the command fails
            // and points to --yes.
            if (!AnsiConsole.Profile.Capabilities.Interactive)
            {
                AnsiConsole.MarkupLine("[red]Add --yes to install without a prompt.[/]");
                return 1;
            }
            // The default answer is no, so pressing Enter declines and returns 1.
            if (!AnsiConsole.Confirm(overwritten == null ? "Install?" : "Replace installed version " + Markup.Escape(overwritten.Manifest.Version) + "?", false))
            {
                return 1;
            }
        }

        try
        {
            // Install receives the path again rather than the inspected manifest; its result
            // supplies the name and folder printed below.
            InstalledPlugin installed = new PluginInstaller(_catalog).Install(settings.Path);
            AnsiConsole.MarkupLine("[green]Plugin " + Markup.Escape(installed.Manifest.Name) + " installed[/] to " + Markup.Escape(installed.Directory));
            // Output plugins are used through their OutputName in a job's outputs; any other
            // plugin is used as a target of type Plugin.
            AnsiConsole.MarkupLine(installed.Manifest.IsOutput ? "Add [blue]" + Markup.Escape(installed.Manifest.OutputName!) + "[/] to a job's outputs to use it." : "Use it with calsavo add target <name> --type Plugin --plugin " + Markup.Escape(installed.Manifest.Name));
            return 0;
        }
        catch (System.Exception e) when (e is System.IO.IOException || e is System.IO.InvalidDataException || e is System.UnauthorizedAccessException)
        {
            AnsiConsole.MarkupLine("[red]" + Markup.Escape(e.Message) + "[/]");
            return 1;
        }
    }
}

internal class PluginRemoveCommand : Command<DeleteCommandSettings>
{
    public PluginRemoveCommand(PluginCatalog catalog)
    {
        _catalog = catalog;
    }

    private readonly PluginCatalog _catalog;

    public override int Execute([NotNull] CommandContext context, [NotNull] DeleteCommandSettings settings)
    {
        bool removed;
        try
        {
            // Remove returns false when no plugin with that name is installed; an
            // InvalidOperationException from it is shown as a message.
            removed = new PluginInstaller(_catalog).Remove(settings.Name);
        }
        catch (System.InvalidOperationException e)
        {
            AnsiConsole.MarkupLine("[red]" + Markup.Escape(e.Message) + "[/]");
            return 1;
        }

        if (!removed)
        {
            AnsiConsole.MarkupLine("[red]Plugin \"" + Markup.Escape(settings.Name) + "\" is not installed[/]");
            return 1;
        }

        // Removal does not change the jobs or targets that refer to the plugin.
        AnsiConsole.MarkupLine("Plugin " + Markup.Escape(settings.Name) + " removed. Jobs and targets that use it fail until they are changed.");
        return 0;
    }
}
