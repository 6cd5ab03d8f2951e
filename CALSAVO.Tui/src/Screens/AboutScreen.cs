/*
 * Shows an information panel about CALSAVO: its version, the workspace, the settings, plugins and
 * license locations, the text editor and the website. Below the panel is a menu, and the screen
 * loops on it until the user picks Back or the menu returns null. The panel and the menu are
 * rebuilt on every pass. The actions that open a folder or the website are offered only when
 * Shell.HasDesktop is true, because each of them hands a path or address to Shell.Open.
 */
using CALSAVO.Core.Plugins;
using CALSAVO.Core.Workspaces;
using CALSAVO.Licensing;
using CALSAVO.Tui.Framework;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CALSAVO.Tui.Screens;

/// <summary>About CALSAVO: what it does and where files live.</summary>
internal sealed class AboutScreen
{
    private const string WEBSITE = "https://product.example";

    private readonly PluginCatalog _plugins;
    private readonly LicenseService _license;

    public AboutScreen(PluginCatalog plugins, LicenseService license)
    {
        _plugins = plugins;
        _license = license;
    }

    public void Run()
    {
        // Each pass rebuilds the panel, so the values it shows are read again after every action.
        while (true)
        {
            IRenderable status = new Rows(
                new Markup($"[bold deepskyblue1]CALSAVO[/] [bold]Query Multiple Databases[/] {Ui.Escape(Ui.Version)}"),
                new Markup("[grey]One query on many databases, merged into one result. The same workspaces open in the terminal UI (calsavo ui), the desktop app (calsavo gui), the calsavo command and the agent.[/]"),
                Text.Empty,
                Views.Details(
                    ("Workspace", Ui.Workspace),
                    ("Settings folder", Workspace.SettingsDirectory),
                    ("Plugins folder", _plugins.Directory),
                    ("License file", _license.StatePath),
                    ("Text editor", Shell.Editor + " (set EDITOR to change it)"),
                    ("Website", WEBSITE)));

            List<(string, string)> actions = [];
            // Without a desktop there is nothing to open into, so the menu offers only Back.
            if (Shell.HasDesktop)
            {
                actions.Add(("Open the workspace folder", "workspace"));
                actions.Add(("Open the settings folder", "settings"));
                actions.Add(("Open the website", "web"));
            }
            actions.Add(("Back", "back"));

            string? choice = Views.Menu("About", status, actions);
            switch (choice)
            {
                // A null choice leaves the screen in the same way as Back.
                case null or "back": return;
                case "workspace": Shell.Open(Ui.Workspace); break;
                case "settings":
                    // The settings folder may not exist yet, so it is created before it is opened;
                    // CreateDirectory does nothing if the folder is already there.
                    Directory.CreateDirectory(Workspace.SettingsDirectory);
                    Shell.Open(Workspace.SettingsDirectory);
                    break;
                case "web": Shell.Open(WEBSITE); break;
            }
        }
    }
}
