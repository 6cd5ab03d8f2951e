/*
 * Runs the terminal session as two nested loops: a workspace chooser, then a home menu that
 * dispatches to section screens. Both loops share static UI state in Ui: Workspace,
 * CurrentSection, Counts and License. A folder given on the command line, or a current directory
 * that is a workspace, is opened first, so the chooser is skipped when that succeeds. Switching
 * workspace returns to the outer loop, which clears Ui.Workspace so the chooser shows again.
 * Quitting from either loop, or through QuitException, ends with exit code 0, and a
 * NavigateException lets a screen redirect to another section.
 */
using CALSAVO.Core;
using CALSAVO.Core.Documentation;
using CALSAVO.Core.Workspaces;
using CALSAVO.Licensing;
using CALSAVO.Tui.Framework;
using CALSAVO.Tui.Screens;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CALSAVO.Tui;

/// <summary>
/// The terminal application: a top-level chooser (recent workspaces, open another, create one)
/// ahead of a home screen whose sections all work on the open workspace. The folder is the
/// workspace: there is no profile picker behind it.
/// </summary>
internal sealed class TuiApp(IServiceProvider services, CalsavoSession session, LicenseService license)
{
    /// <summary>
    /// Runs the application until the user quits. A `calsavo-tui` given a workspace folder opens
    /// it directly; without one, or with an unusable one, the chooser is shown.
    /// </summary>
    public Task<int> RunAsync(string[] args) => Ui.RunAsync(async () =>
    {
        // The first argument not starting with '-' is the workspace path, so options are skipped;
        // for ["--x", "ws"] the path is "ws".
        var path = args.FirstOrDefault(a => !a.StartsWith('-'));

        // The current directory is tried only when no path was given and it already is a
        // workspace.
        if (path is null && Core.Workspaces.Workspace.IsWorkspace(Environment.CurrentDirectory))
        {
            path = Environment.CurrentDirectory;
        }

        if (path is not null)
        {
            // A failed open is not fatal: TryOpen flashes the reason and leaves Ui.Workspace
            // unchanged, so the loop below shows the chooser when it is still null.
            TryOpen(path);
        }

        try
        {
            while (true)
            {
                // The chooser runs only while no workspace is open; false from it means the user
                // quit.
                if (Ui.Workspace is null && !ChooseWorkspace())
                {
                    return 0;
                }

                // False means quit; true means the user asked to switch workspace, handled just
                // below.
                if (!await SectionsAsync())
                {
                    return 0;
                }

                // Back on the home screen means leaving the workspace for another one.
                Ui.Workspace = null;
                Ui.CurrentSection = null;
            }
        }
        catch (QuitException)
        {
            // A QuitException thrown from any screen ends the run with the same exit code as a
            // normal quit.
            return 0;
        }
    });

    /// <summary>A screen with the application's services.</summary>
    private T Screen<T>() where T : class => ActivatorUtilities.CreateInstance<T>(services);

    /// <summary>Opens <paramref name="path"/> as the workspace, or tells why it could not be.</summary>
    private bool TryOpen(string path)
    {
        // Only these three exception types are turned into a message; any other exception
        // propagates out of this method.
        try
        {
            // The assignment happens only if Open returns, so a failed open keeps the previously
            // open workspace.
            Ui.Workspace = Core.Workspaces.Workspace.Open(session, path);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException)
        {
            Ui.Flash(ex.Message, false);
            return false;
        }
    }

    /// <summary>The chooser, on recent workspaces, opening one and creating one.</summary>
    private bool ChooseWorkspace()
    {
        // No section is current while choosing, and the license footer is refreshed before the
        // first draw.
        Ui.CurrentSection = null;
        UpdateLicense();

        // The state of the clickable list, held across redraws.
        var state = new ListState();

        while (true)
        {
            // The recent list is read again on every pass, so a removal shows on the next redraw.
            var recent = RecentWorkspaces.Get().Select(p => new RecentItem(p)).ToList();
            var header = new Markup(
                "A workspace is a folder with your servers, database lists, jobs and queries. "
                + "The same workspace opens in the desktop app, the terminal UI and the calsavo command.");
            // Views.List returns the action key and the row picked, if any; with no recent
            // workspaces the empty text guides the user to O or N.
            var (key, picked) = Views.List("Workspaces", state, ["Recent workspaces"], recent,
                r => [Ui.Escape(r.Path)],
                [new ListAction('o', "open", "Open folder", false),
                 new ListAction('n', "new", "New workspace", false),
                 new ListAction('r', "remove", "Remove from list", true)],
                header, "No recent workspaces. Press O to open a workspace folder or N to create one.");

            // "back" comes from leaving the list, the other keys from the actions; any
            // unrecognised key just redraws.
            switch (key)
            {
                case "back":
                    // Declining the quit prompt redraws the chooser instead of quitting.
                    if (Views.Confirm("Quit CALSAVO?", true))
                    {
                        return false;
                    }

                    continue;

                case "open":
                    // With a row picked, "open" opens that recent path; without one, a folder
                    // browser starts from the current directory. A failure in either case is
                    // flashed by TryOpen and the chooser redraws.
                    if (picked is not null)
                    {
                        if (TryOpen(picked.Path))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        var folder = FileBrowser.Choose("Open a workspace folder", Environment.CurrentDirectory, folders: true, extensions: []);
                        if (folder is not null && TryOpen(folder))
                        {
                            return true;
                        }
                    }

                    continue;

                case "new":
                {
                    // The folder is required and starts at Workspace.ExamplePath; if the form is
                    // left without saving, nothing is created and the chooser redraws.
                    var path = new PathField("Folder", Core.Workspaces.Workspace.ExamplePath, directories: true)
                    {
                        Required = true,
                        Hint = "An empty or new folder. Enter browses, or type the path",
                    };
                    var form = new Form("New workspace", [path]) { SaveLabel = "Create workspace" };
                    if (!form.Edit())
                    {
                        continue;
                    }

                    // Unlike TryOpen, this also catches UnauthorizedAccessException; any of the
                    // caught types is flashed and the chooser redraws.
                    try
                    {
                        Ui.Workspace = Core.Workspaces.Workspace.Create(session, path.Value);
                        Ui.Flash("Workspace created in " + Ui.Workspace, true);
                        return true;
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or ArgumentException)
                    {
                        Ui.Flash(ex.Message, false);
                    }

                    continue;
                }

                case "remove":
                    // Only the entry in the recent list is removed; with no row picked the action
                    // does nothing.
                    if (picked is not null)
                    {
                        RecentWorkspaces.Remove(picked.Path);
                        Ui.Flash("Removed " + picked.Path + " from the list, the folder is kept", true);
                    }

                    continue;

                default:
                    continue;
            }
        }
    }

    /// <summary>
    /// The workspace: the home screen and the sections that work on it. Returns true to switch
    /// to another workspace, false to quit.
    /// </summary>
    private async Task<bool> SectionsAsync()
    {
        // Every visit to a workspace starts on its home screen.
        var section = "home";

        while (true)
        {
            // Counts and license are refreshed before each screen, so changes made inside a
            // section show when the user comes back.
            Ui.CurrentSection = section;
            UpdateCounts();
            UpdateLicense();

            try
            {
                switch (section)
                {
                    case "home":
                        // Home returns "switch", "quit", "home" after a declined quit, or a
                        // section key, which becomes the section of the next pass.
                        var chosen = Home();
                        if (chosen == "switch")
                        {
                            return true;
                        }

                        if (chosen == "quit")
                        {
                            return false;
                        }

                        section = chosen;
                        continue;

                    // Each screen runs until the user leaves it; the assignment after the switch
                    // then sends the user back home, as it does for any unmatched key.
                    case "run":
                        await Screen<RunJobScreen>().RunAsync();
                        break;
                    case "servers":
                        await Screen<ServersScreen>().RunAsync(null);
                        break;
                    case "lists":
                        await Screen<ListsScreen>().RunAsync(null);
                        break;
                    case "jobs":
                        await Screen<JobsScreen>().RunAsync(null);
                        break;
                    case "targets":
                        await Screen<TargetsScreen>().RunAsync();
                        break;
                    case "plugins":
                        Screen<PluginsScreen>().Run();
                        break;
                    case "license":
                        await Screen<LicenseScreen>().RunAsync();
                        break;
                    case "help":
                        Screen<HelpScreen>().Run();
                        break;
                    case "about":
                        Screen<AboutScreen>().Run();
                        break;

                    // These keys come from the getting-started items on the home screen and open
                    // the screen directly in that mode.
                    case "servers:add":
                        await Screen<ServersScreen>().RunAsync("add");
                        break;
                    case "servers:browse":
                        await Screen<ServersScreen>().RunAsync("browse");
                        break;
                    case "lists:add":
                        await Screen<ListsScreen>().RunAsync("add");
                        break;
                    case "jobs:add":
                        await Screen<JobsScreen>().RunAsync("add");
                        break;
                }

                section = "home";
            }
            catch (NavigateException to)
            {
                // A screen can throw NavigateException to jump straight to another section; its
                // Section runs on the next pass without going through home.
                section = to.Section;
            }
        }
    }

    /// <summary>Refreshes the item counts shown in the menu and cards.</summary>
    private void UpdateCounts()
    {
        // The keys match the section names used by the home cards and the getting-started checks.
        var config = session.Configuration;
        Ui.Counts["servers"] = config.GetAllDatabaseServers().Length;
        Ui.Counts["lists"] = config.GetAllDatabaseLists().Length;
        Ui.Counts["jobs"] = config.GetAllJobs().Length;
        Ui.Counts["targets"] = config.GetAllTargets().Length;
    }

    /// <summary>Refreshes the license footer on the home screen.</summary>
    private void UpdateLicense()
    {
        var status = license.GetStatus();
        // Maps the license state to a footer label and a flag that is true for evaluation, grace
        // period and any unlisted state, and false for licensed and development builds; for
        // example Evaluation with EvaluationDaysLeft 12 gives "Evaluation, 12 days left".
        Ui.License = status.State switch
        {
            LicenseStateKind.Licensed => ("Licensed", false),
            LicenseStateKind.DevelopmentBuild => ("Development build", false),
            LicenseStateKind.Evaluation => ($"Evaluation, {status.EvaluationDaysLeft} days left", true),
            LicenseStateKind.GracePeriod => ("License check due", true),
            _ => (status.State.ToString(), true),
        };
    }

    /// <summary>The application's front page.</summary>
    private string Home()
    {
        // Head stats for the workspace.
        var jobs = session.Configuration.GetAllJobs();
        // The jobs card uses the list just read, while the other cards use the counts refreshed
        // before this screen.
        var cards = new Columns(
            Card(Ui.Counts["servers"], "servers", "servers"),
            Card(Ui.Counts["lists"], "database lists", "lists"),
            Card(jobs.Length, "jobs", "jobs"),
            Card(Ui.Counts["targets"], "targets", "targets"));

        var rows = new List<IRenderable> { cards, Text.Empty };

        // What runs next: the scheduled jobs of the workspace, the soonest first. The agent is
        // what fires them.
        var scheduled = jobs
            .Where(j => !string.IsNullOrWhiteSpace(j.Schedule))
            .Select(j => (Job: j, Next: CALSAVO.Core.Scheduling.JobSchedule.GetNextOccurrence(j.Schedule!, DateTimeOffset.Now)))
            .Where(j => j.Next.HasValue)
            .OrderBy(j => j.Next)
            .Take(3)
            .ToList();
        // At most three jobs are listed, soonest first: jobs with a blank schedule or no next
        // occurrence are left out, so with five scheduled jobs only the three soonest show.
        if (scheduled.Count > 0)
        {
            rows.Add(new Markup("[grey]Next scheduled runs (when the CALSAVO agent runs)[/]"));
            foreach (var next in scheduled)
            {
                // The time is shown in local time with the invariant culture, so the day name does
                // not depend on the system language; the job name is escaped because it is
                // inserted into markup.
                rows.Add(new Markup($"  {next.Next!.Value.LocalDateTime.ToString("ddd yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)}  [deepskyblue1]{Ui.Escape(next.Job.Name)}[/]"));
            }

            rows.Add(Text.Empty);
        }

        var status = license.GetStatus();
        // The license message is shown in every state except a development build and a licensed
        // one.
        if (status.State is not LicenseStateKind.DevelopmentBuild and not LicenseStateKind.Licensed)
        {
            rows.Add(new Markup($"[yellow]{Ui.Escape(status.Message)}[/]"));
            rows.Add(Text.Empty);
        }

        // Each item pairs the menu label with the key Views.Menu returns when it is chosen.
        var items = new List<(string Label, string Key)>();
        if (jobs.Length > 0)
        {
            items.Add(("Run a job", "run"));
        }

        // Only one getting-started hint shows, checked in order servers, lists, jobs; with two
        // servers and no lists, only the list hint and its action appear.
        if (Ui.Counts["servers"] == 0)
        {
            rows.Add(new Markup("[grey]Start by adding the database servers to query, or let CALSAVO find them.[/]"));
            items.Add(("Browse for servers on this computer and the network", "servers:browse"));
            items.Add(("Add a server", "servers:add"));
        }
        else if (Ui.Counts["lists"] == 0)
        {
            rows.Add(new Markup("[grey]Next, add a database list: the databases of a server that a job queries.[/]"));
            items.Add(("Add a database list", "lists:add"));
        }
        else if (jobs.Length == 0)
        {
            rows.Add(new Markup("[grey]Next, add a job: the query to run on the databases of your lists.[/]"));
            items.Add(("Add a job", "jobs:add"));
        }

        items.Add(("Switch workspace", "switch"));
        items.Add(("Quit", "quit"));

        // A null choice means the user left the menu; declining the quit prompt returns "home",
        // which redraws this screen.
        var chosen = Views.Menu("Home", new Rows(rows), items, default);
        if (chosen is null)
        {
            return Views.Confirm("Quit CALSAVO?", true) ? "quit" : "home";
        }

        return chosen;
    }

    /// <summary>One home card: a count and the section it opens.</summary>
    private static IRenderable Card(int count, string label, string section) =>
        new Panel(new Markup(
            (Ui.Clickable(' ', count.ToString().Length + 2, Ui.SectionKey(section)))
            + $"[bold deepskyblue1]{count}[/] \n"
            + (Ui.Clickable(' ', label.Length + 2, Ui.SectionKey(section)))
            + $"[grey]{label}[/] ").Centered())
            .Border(BoxBorder.Rounded)
            .BorderColor(Color.Grey35)
            .Padding(horizontal: 3, vertical: 0);

    /// <summary>A recent workspace in the chooser list.</summary>
    private sealed record RecentItem(string Path);
}
