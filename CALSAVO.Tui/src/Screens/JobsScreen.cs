/*
 * Manages the workspace's jobs. Each job is one query run on the databases of its database lists.
 * RunAsync loops on a list that is read again from the session configuration on every pass, so
 * changes made through WorkspaceEditor show up at once. From the list the user can add, run, edit,
 * delete or open a job. Opening a job leads to DetailsAsync, which has its own loop and looks the
 * job up again by name each time. Runs go to a new RunJobScreen. Edit collects the values in a
 * Form, validates them, saves them through WorkspaceEditor and, if the query file does not exist
 * yet, hands over to EditQuery.
 */
using Microsoft.Extensions.DependencyInjection;
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Scheduling;
using CALSAVO.Core.Services;
using CALSAVO.Core.Workspaces;
using CALSAVO.Tui.Framework;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CALSAVO.Tui.Screens;

/// <summary>Manage jobs: a query to run on the databases of database lists.</summary>
internal sealed class JobsScreen
{
    private readonly IServiceProvider _services;
    private readonly CalsavoSession _session;
    private readonly WorkspaceEditor _editor;
    private readonly JobRunner _runner;
    /// <summary>
    /// The same instance is passed to every Views.List call in RunAsync, so whatever it holds
    /// carries over from one pass of the loop to the next.
    /// </summary>
    private readonly ListState _state = new();

    public JobsScreen(IServiceProvider services, CalsavoSession session, WorkspaceEditor editor, JobRunner runner)
    {
        _services = services;
        _session = session;
        _editor = editor;
        _runner = runner;
    }

    /// <summary>
    /// All query file lookups and new query paths are resolved against this directory.
    /// </summary>
    private string WorkspaceDirectory => _session.Context.WorkingDirectory;

    /// <summary>
    /// Builds a new sorted list on every call and ignores case, so "alpha", "Beta" and "delta" are
    /// listed in that order.
    /// </summary>
    private List<Job> Jobs() => _session.Configuration.GetAllJobs()
        .OrderBy(j => j.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Shows the jobs and does what the user chooses.</summary>
    /// <remarks><paramref name="start"/> can be <c>"add"</c> to start on adding a job.</remarks>
    public async Task RunAsync(string? start = null)
    {
        // Starting with "add" opens the form first; whether it is saved or cancelled, the list is
        // shown afterwards.
        if (start == "add")
        {
            Edit(null);
        }

        while (true)
        {
            // Null database list names show as an empty cell, and a job without targets shows
            // "screen only". Every action except add passes job with the null-forgiving operator,
            // while Edit(job) also accepts null.
            var (action, job) = Views.List("Jobs", _state,
                ["Name", "Database lists", "Outputs", "Targets", "Schedule"],
                Jobs(),
                j => [
                    $"[bold]{Ui.Escape(j.Name)}[/]",
                    Ui.Escape(string.Join(", ", j.DatabaseListNames ?? [])),
                    Ui.Escape(string.Join(", ", j.Outputs)),
                    j.Targets.Count == 0 ? "[grey]screen only[/]" : Ui.Escape(string.Join(", ", j.Targets)),
                    "[grey]" + Ui.Escape(j.Schedule) + "[/]"],
                [new ListAction('a', "add", "Add", false),
                    new ListAction('r', "run", "Run", true),
                    new ListAction('q', "query", "Edit query", true),
                    new ListAction('e', "edit", "Edit", true),
                    new ListAction('d', "delete", "Delete", true)],
                empty: "No jobs yet. A job runs one query on the databases of its lists, merges the results and delivers them. Press A to add one.");

            switch (action)
            {
                case "back": return;
                case "add": Edit(null); break;
                case "open": await DetailsAsync(job!); break;
                case "run": await RunJobAsync(job!); break;
                case "query": EditQuery(job!); break;
                case "edit": Edit(job); break;
                case "delete": Delete(job!); break;
            }
        }
    }

    /// <summary>
    /// Each run gets a new RunJobScreen, whose constructor dependencies are resolved from
    /// _services.
    /// </summary>
    private Task RunJobAsync(Job job) =>
        ActivatorUtilities.CreateInstance<RunJobScreen>(_services).RunJobAsync(job);

    private async Task DetailsAsync(Job job)
    {
        while (true)
        {
            // The job may have been edited or deleted meanwhile, so it is looked up again.
            if (Jobs().FirstOrDefault(j => j.Name == job.Name) is not { } current)
            {
                // The lookup matches the exact name. After a delete, or a rename through Edit, it
                // finds nothing and the details screen closes.
                return;
            }

            job = current;
            // A null result both marks the path "(not found)" and makes the view action report the
            // missing file.
            string? queryFile = Workspace.FindQueryFile(WorkspaceDirectory, job.QueryFilePath);
            // The next run is computed only for a schedule that is not blank. It is computed from
            // the current time and shown in local time.
            DateTimeOffset? next = string.IsNullOrWhiteSpace(job.Schedule)
                ? null : JobSchedule.GetNextOccurrence(job.Schedule, DateTimeOffset.Now);

            IRenderable details = Views.Details(
                ("Query file", job.QueryFilePath + (queryFile is null ? "  (not found)" : string.Empty)),
                ("Database lists", string.Join(", ", job.DatabaseListNames ?? [])),
                ("Output name", job.OutputName),
                ("Outputs", string.Join(", ", job.Outputs)),
                ("Targets", job.Targets.Count == 0 ? "none, the result is shown on screen" : string.Join(", ", job.Targets)),
                ("Schedule", job.Schedule is null ? null
                    : job.Schedule + (next is null ? string.Empty : $", next run {next.Value.LocalDateTime:yyyy-MM-dd HH:mm}")),
                ("Description", job.Description));

            List<(string, string)> actions =
            [
                ("Run", "run"), ("Run with options...", "options"),
                ("View the query", "view"), ("Edit the query in " + Shell.Editor, "query"),
            ];
            actions.AddRange([("Edit", "edit"), ("Delete", "delete")]);

            string? choice = Views.Menu($"Jobs › {job.Name}", details, actions);
            switch (choice)
            {
                // A null choice returns to the job list.
                case null: return;
                case "run": await RunJobAsync(job); break;
                case "options":
                    await ActivatorUtilities.CreateInstance<RunJobScreen>(_services).RunJobAsync(job, askOptions: true);
                    break;
                case "view":
                    if (queryFile is null)
                    {
                        Ui.Flash($"Query file \"{job.QueryFilePath}\" was not found", false);
                        break;
                    }
                    Views.ScrollText($"Jobs › {job.Name} › Query", File.ReadAllText(queryFile), queryFile);
                    break;
                case "query": EditQuery(job); break;
                case "edit": Edit(job); break;
                // If Delete is declined, the when clause fails, no case matches and the details
                // are shown again; after a confirmed delete the job no longer exists, so the
                // screen returns.
                case "delete" when Delete(job): return;
            }
        }
    }

    /// <summary>
    /// Returns true only after the user confirms and the entry has been deleted; the query file on
    /// disk is not touched.
    /// </summary>
    private bool Delete(Job job)
    {
        if (!Views.Confirm($"Delete job \"{job.Name}\"?", detail: "The query file is kept."))
        {
            return false;
        }

        _editor.DeleteJob(job.Name);
        Ui.Flash($"Job \"{job.Name}\" deleted", true);
        return true;
    }

    private void EditQuery(Job job)
    {
        string? path = Workspace.FindQueryFile(WorkspaceDirectory, job.QueryFilePath);
        // When the file is not found, a rooted path is used as it stands and a relative one goes
        // under the workspace's queries folder. For example "revenue.sql" becomes
        // <workspace>/queries/revenue.sql, and it is created only after the user confirms.
        if (path is null)
        {
            path = Path.IsPathRooted(job.QueryFilePath)
                ? job.QueryFilePath
                : Path.Combine(WorkspaceDirectory, "queries", job.QueryFilePath);
            if (!Views.Confirm($"Create {Path.GetFileName(path)}?", true, path))
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The new file gets a single SQL comment line naming the job, so the editor opens an
            // existing file.
            File.WriteAllText(path, $"-- Query of job {job.Name}, runs on every database of its lists\n");
        }
        Shell.Edit(path);
    }

    private void Edit(Job? existing)
    {
        IConfigurationStore store = _session.Configuration;
        var listNames = store.GetAllDatabaseLists().Select(l => l.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        // The lists field needs at least one selection, so with no lists at all the form could
        // never be saved.
        if (listNames.Count == 0)
        {
            Ui.Flash("Add a database list first, a job queries the databases of its lists", false);
            return;
        }

        List<string> names = Jobs().Select(j => j.Name).ToList();
        TextField name = new("Name", existing?.Name)
        {
            Required = true,
            Validator = n => WorkspaceEditor.ValidateName(n, "Job", names, existing?.Name),
        };
        // A new job defaults to the first query file found in the workspace, if there is one.
        // Store turns the browsed file into the form in which the path is kept in the job.
        PathField queryFile = new("Query file", existing?.QueryFilePath ?? Workspace.QueryFiles(WorkspaceDirectory).FirstOrDefault())
        {
            Required = true,
            Extensions = [".sql"],
            BaseDirectory = Path.Combine(WorkspaceDirectory, "queries"),
            Store = file => Workspace.QueryFilePathToStore(WorkspaceDirectory, file),
            Hint = "Enter browses. Type a new name, e.g. revenue.sql, to create it in the queries folder",
        };
        MultiField listField = new("Database lists", listNames, existing?.DatabaseListNames) { Minimum = 1 };
        MultiField targets = new("Targets", store.GetAllTargets().Select(t => t.Name).ToList(), existing?.Targets)
        {
            NoneText = "none, the result is only shown on screen",
        };
        // A new job, or one whose Outputs is empty, starts with CSV selected.
        MultiField outputFormats = new("Outputs", _runner.AvailableOutputNames.ToList(),
            existing?.Outputs is { Count: > 0 } outputs ? outputs : ["CSV"])
        {
            Minimum = 1,
            // Only table targets get merged into a file, screen only needs no output.
            Visible = () => targets.Selected.Count > 0,
        };
        TextField outputName = new("Output file name", existing?.OutputName)
        {
            Placeholder = "the job name",
            Hint = "Files are named <output name>_<date and time>",
        };
        TextField schedule = new("Schedule", existing?.Schedule)
        {
            Placeholder = "not scheduled",
            Validator = JobSchedule.Validate,
            Hint = "cron \"minute hour day month weekday\", e.g. \"0 6 * * 1-5\" (06:00 on workdays), \"*/30 * * * *\" or @hourly, @daily. Scheduled jobs run when the CALSAVO agent runs",
        };
        TextField description = new("Description", existing?.Description);

        Form form = new(existing is null ? "Jobs › Add job" : $"Jobs › Edit {existing.Name}",
            [name, queryFile, listField, targets, outputFormats, outputName, schedule, description]);

        // After a validation or save failure the loop opens the same form again with the same
        // field objects; cancelling the form ends Edit.
        while (form.Edit())
        {
            Job values = new()
            {
                Name = name.Value,
                QueryFilePath = queryFile.Value,
                DatabaseListNames = listField.Selected,
                Targets = targets.Selected,
                // A job that only shows the result on screen writes no file.
                Outputs = targets.Selected.Count > 0 ? outputFormats.Selected : [],
                OutputName = outputName.Value.Length == 0 ? name.Value : outputName.Value,
                Schedule = schedule.Value.Length == 0 ? null : schedule.Value,
                Description = description.Value,
            };

            // A non-null result is the message shown to the user, and the form opens again.
            string? problem = WorkspaceEditor.ValidateJob(values);
            if (problem is not null)
            {
                Ui.Flash(problem, false);
                continue;
            }

            // Only I/O, access and invalid-operation errors are caught and shown; any other
            // exception leaves the screen.
            try
            {
                _editor.SaveJob(values, existing?.Name);
                Ui.Flash(existing is null
                    ? $"Job \"{values.Name}\" added"
                    : $"Job \"{values.Name}\" saved", true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                Ui.Flash(ex.Message, false);
                continue;
            }

            // A new job usually gets its query written now, an existing one already has it.
            if (Workspace.FindQueryFile(WorkspaceDirectory, values.QueryFilePath) is null)
            {
                EditQuery(values);
            }
            // Reached only after a successful save.
            return;
        }
    }
}
