/*
 * Shows the plugin catalog as a list, with a header that explains the origins and adds one line
 * for each plugin that failed to load, and loops until the user goes back. Removing a plugin
 * checks CanRemove, asks for confirmation, then goes through PluginInstaller. Installing asks for
 * a folder or a .zip, inspects its manifest, confirms with install or replace wording, then
 * installs. Failures from the installer appear as flash messages instead of ending the screen.
 */
using Spectre.Console;
using Spectre.Console.Rendering;
using CALSAVO.Core.Plugins;
using CALSAVO.Tui.Framework;
using static CALSAVO.Tui.Framework.Views;

namespace CALSAVO.Tui.Screens;

/// <summary>
/// The plugins menu: everything that can be used, where it comes from and what it is, installing from a
/// folder or a .zip, and removing custom ones.
/// </summary>
internal sealed class PluginsScreen
{
    private readonly PluginCatalog _catalog;
    private readonly ListState _state = new();

    public PluginsScreen(PluginCatalog catalog)
    {
        _catalog = catalog;
    }

    public void Run()
    {
        while (true)
        {
            // The header is rebuilt on each pass, so the broken entries reflect the latest install
            // or removal.
            List<IRenderable> header =
            [
                new Markup("Plugins add output formats and targets. [green]Official[/] plugins come with CALSAVO, " +
                           $"[yellow]custom[/] plugins are the ones you install. CALSAVO finds plugins in [bold]{Ui.Escape(_catalog.Directory)}[/] by itself."),
            ];
            header.AddRange(_catalog.Broken.Select(b => new Markup($"[red]✗ Can't be used:[/] {Ui.Escape(b.Directory)}: {Ui.Escape(b.Error)}")));

            // Install works without a selected row, while remove is handled only when a plugin is
            // selected.
            var (action, plugin) = List(
                "Plugins", _state,
                ["Name", "Origin", "Adds", "Version", "Description"], _catalog.List(),
                p => ["[bold]" + Ui.Escape(p.Name) + "[/]", p.Official ? "[green]Official[/]" : "[yellow]Custom[/]", Ui.Escape(p.UsedAs), $"[grey]{Ui.Escape(p.Version)}[/]", $"[grey]{Ui.Escape(p.Description)}[/]"],
                [
                    new ListAction('i', "install", "Install", false),
                    new ListAction('r', "remove", "Remove", true),
                ],
                new Rows(header), null, false);

            switch (action)
            {
                case "back":
                    return;
                case "install":
                    Install();
                    break;
                case "remove" when plugin is not null:
                    // When CanRemove is false, removal stops before any confirmation is shown.
                    if (!plugin.CanRemove)
                    {
                        Ui.Flash(plugin.Name + " is an official plugin that comes with CALSAVO, it can't be removed", ok: false);
                        break;
                    }

                    if (!Confirm($"Remove plugin \"{plugin.Name}\"?", false, "Jobs and targets that use it fail until you change them.", true))
                    {
                        break;
                    }

                    try
                    {
                        // A new installer is made for each operation around the shared catalog.
                        new PluginInstaller(_catalog).Remove(plugin.Name);
                        Ui.Flash($"Plugin {plugin.Name} removed");
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
                    {
                        Ui.Flash(ex.Message, ok: false);
                    }
                    break;
            }
        }
    }

    private void Install()
    {
        // A null from Menu means the user left, and nothing is installed.
        var from = Menu("Plugins › Install", new Markup("A plugin is a folder with a plugin.json, or a .zip file of one."),
        [
            ("From a folder...", "folder"),
            ("From a .zip file...", "zip"),
        ]);

        if (from is null)
        {
            return;
        }

        // The browser starts in the working directory. folders is true only for folder installs,
        // and .zip is the file extension offered.
        var path = FileBrowser.Choose(
            from == "zip" ? "Plugin .zip file" : "Plugin folder",
            Environment.CurrentDirectory,
            folders: from == "folder", extensions: [".zip"]);

        if (path is null)
        {
            return;
        }

        try
        {
            // The manifest is read before installing so the confirmation can show version, kind
            // and author. A name already in the catalog turns the prompt into a replace that names
            // both versions.
            var manifest = PluginInstaller.Inspect(path);
            var existing = _catalog.Find(manifest.Name);
            var detail = $"{manifest.Version}, " + (manifest.IsOutput ? "output " + manifest.OutputName : "target type Plugin")
                         + (manifest.Author is not null ? ", by " + manifest.Author : string.Empty)
                         + (manifest.Description is not null ? "\n" + manifest.Description : string.Empty)
                         + "\n\nA plugin is a program that runs with your permissions whenever a job uses it. " +
                           "Install plugins only from sources you trust.";

            if (!Confirm(existing is null ? $"Install {manifest.Name}?" : $"Replace {manifest.Name} {existing.Manifest.Version} with {manifest.Version}?", false, detail, false))
            {
                return;
            }

            // The success text depends on whether the plugin adds an output or the Plugin target
            // type.
            var installed = new PluginInstaller(_catalog).Install(path);
            Ui.Flash(installed.Manifest.IsOutput
                ? "Plugin " + installed.Manifest.Name + " installed, jobs can now use output " + installed.Manifest.OutputName
                : "Plugin " + installed.Manifest.Name + " installed, add a target of type Plugin to use it");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            // Manifest, archive, JSON and file access errors all become a flash message, and the
            // screen stays open.
            Ui.Flash(ex.Message, ok: false);
        }
    }
}
