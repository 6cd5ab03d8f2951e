/*
 * Lets the user browse, inspect, preview, add, edit and delete database lists through a loop of
 * list views, detail menus and forms. RunAsync shows the sorted lists and dispatches each chosen
 * action. DetailsAsync reloads the list by name on every pass, so edits and deletions show up.
 * EditAsync builds a form whose fields switch between exact names and a pattern, then validates
 * and saves through the editor. Previews and database picking reach the server through
 * ConnectionChecks behind a busy indicator. Every view reads the configuration afresh from the
 * session, so each pass reflects the latest saved state.
 */
using Spectre.Console;
using Spectre.Console.Rendering;
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Workspaces;
using CALSAVO.Tui.Framework;
using static CALSAVO.Tui.Framework.Views;

namespace CALSAVO.Tui.Screens;

/// <summary>
/// Named, reusable selections of databases on one server that jobs can query.
/// </summary>
internal sealed class ListsScreen
{
    private readonly CalsavoSession _session;
    private readonly WorkspaceEditor _editor;
    private readonly ConnectionChecks _checks;
    /// <summary>
    /// Created once per screen and passed to every List call in RunAsync, so whatever the view
    /// keeps in it survives between passes of the loop.
    /// </summary>
    private readonly ListState _state = new();

    public ListsScreen(CalsavoSession session, WorkspaceEditor editor, ConnectionChecks checks)
    {
        _session = session;
        _editor = editor;
        _checks = checks;
    }

    /// <summary>
    /// Reads the lists from configuration on each call and sorts them by name ignoring case, so
    /// "beta" and "Alpha" show as Alpha, then beta.
    /// </summary>
    private List<DatabaseList> Lists() =>
        _session.Configuration.GetAllDatabaseLists().OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Exact lists hold a comma-joined name string, so "a,b" displays as "a, b". Regex lists show
    /// their pattern after "matching ".
    /// </summary>
    private static string Describe(DatabaseList list) =>
        list.Type == DatabaseList.FilterType.Regex ? "matching " + list.Filter : list.Filter.Replace(",", ", ");

    public async Task RunAsync(string? start = null)
    {
        // A start of "add" opens the add form before the first listing. After the form closes, the
        // loop shows the lists as usual.
        if (start == "add")
        {
            await EditAsync(null);
        }

        while (true)
        {
            // Lists() is re-read on every pass, so the view reflects saves and deletions made by
            // the previous action.
            var (action, list) = List(
                "Database lists", _state,
                ["Name", "Server", "Databases", "Description"], Lists(),
                l => ["[bold]" + Ui.Escape(l.Name) + "[/]", Ui.Escape(l.Server), Ui.Escape(Describe(l)), $"[grey]{Ui.Escape(l.Description)}[/]"],
                [
                    new ListAction('a', "add", "Add", false),
                    new ListAction('p', "preview", "Preview", true),
                    new ListAction('e', "edit", "Edit", true),
                    new ListAction('d', "delete", "Delete", true),
                ],
                null,
                "No database lists yet. A list names the databases of one server a job queries: by name, or all that match a pattern. Press A to add one.",
                true);

            // Every case except "back" and "add" works on a row, so list is taken as non-null
            // there. "open" is not among the four actions passed in and comes from the view
            // itself.
            switch (action)
            {
                case "back":
                    return;
                case "add":
                    await EditAsync(null);
                    break;
                case "open":
                    await DetailsAsync(list!);
                    break;
                case "preview":
                    await PreviewAsync(list!);
                    break;
                case "edit":
                    await EditAsync(list!);
                    break;
                case "delete":
                    Delete(list!);
                    break;
            }
        }
    }

    private async Task DetailsAsync(DatabaseList list)
    {
        while (true)
        {
            // Looks the list up again by name on each pass because the edit and delete actions can
            // change it. After a rename the old name no longer matches, current is null, and the
            // view returns to the list.
            var current = Lists().FirstOrDefault(l => l.Name == list.Name);
            if (current is null)
            {
                return;
            }

            list = current;
            IRenderable details = Details(
            [
                ("Server", list.Server),
                (list.Type == DatabaseList.FilterType.Regex ? "Pattern" : "Databases", Describe(list)),
                ("Description", list.Description),
                ("Used by jobs", string.Join(", ", _editor.JobsUsingList(list.Name))),
            ]);

            // Menu returns null when the user leaves, which closes the details view.
            string? action = Menu(
                "Database lists › " + list.Name, details,
                [
                    ("Preview databases", "preview"),
                    ("Edit", "edit"),
                    ("Delete", "delete"),
                ]);

            switch (action)
            {
                case null:
                    return;
                case "preview":
                    await PreviewAsync(list);
                    break;
                case "edit":
                    await EditAsync(list);
                    break;
                // Only a confirmed delete leaves the view. A cancelled one loops back to the same
                // details.
                case "delete" when Delete(list):
                    return;
            }
        }
    }

    /// <summary>
    /// Returns whether the list was actually deleted, so DetailsAsync knows to close. Jobs that use
    /// the list are named in the confirmation text but do not block the deletion.
    /// </summary>
    private bool Delete(DatabaseList list)
    {
        var jobs = _editor.JobsUsingList(list.Name);
        if (!Confirm($"Delete database list \"{list.Name}\"?", false,
                jobs.Count > 0 ? "Jobs " + string.Join(", ", jobs) + " use it and stop working until you change them." : null,
                true))
        {
            return false;
        }

        _editor.DeleteList(list.Name);
        Ui.Flash($"Database list \"{list.Name}\" deleted");
        return true;
    }

    private async Task PreviewAsync(DatabaseList list)
    {
        // The server is matched by exact, case-sensitive name, although the screens sort names
        // ignoring case.
        var server = _session.Configuration.GetAllDatabaseServers().FirstOrDefault(s => s.Name == list.Server);
        if (server is null)
        {
            Ui.Flash($"Server \"{list.Server}\" does not exist", ok: false);
            return;
        }

        var preview = await BusyAsync("Connecting to " + server.Name + "...",
            () => _checks.PreviewListAsync(list, server));

        List<IRenderable> parts =
        [
            new Markup(preview.Succeeded ? $"[green]{Ui.Escape(preview.Message)}[/]" : $"[yellow]{Ui.Escape(preview.Message)}[/]"),
            Text.Empty,
        ];
        // Databases appear as bulleted columns only when the preview found some. Otherwise only
        // the message shows, green on success and yellow on failure.
        if (preview.Databases.Count > 0)
        {
            parts.Add(new Columns(preview.Databases.Select(d => new Markup("[deepskyblue1]•[/] " + Ui.Escape(d)))) { Expand = false });
        }

        Message("Database lists › " + list.Name + " › Preview", new Rows(parts));
    }

    private async Task EditAsync(DatabaseList? existing)
    {
        // A list must belong to a server, so the form is refused when no server exists.
        var servers = _session.Configuration.GetAllDatabaseServers().OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
        if (servers.Count == 0)
        {
            Ui.Flash("Add a server first, a database list names databases of one server", ok: false);
            return;
        }

        // The existing names feed the name validator, and existing?.Name is passed along so that
        // an edit may keep its own name.
        var names = Lists().Select(l => l.Name).ToList();
        var name = new TextField("Name", existing?.Name) { Required = true, Validator = n => WorkspaceEditor.ValidateName(n, "Database list", names, existing?.Name) };
        // Each choice label shows the name and the server type in grey, while the value stored is
        // the plain server name.
        var server = new ChoiceField("Server",
            servers.Select(s => (Ui.Escape(s.Name) + $" [grey]{Ui.Escape(ServerTypeInfo.Describe(s.ServerType))}[/]", s.Name)).ToList(),
            existing?.Server);

        ChoiceField mode = new("Databases",
        [
            ("By name", "names"),
            ("All matching a pattern", "regex"),
        ], existing?.Type == DatabaseList.FilterType.Regex ? "regex" : "names");

        // Each filter field is prefilled only when the existing list has that type; the other
        // field starts empty. OnEnter looks up the server selected at that moment, so picking uses
        // the form's current server choice.
        TextField databaseNames = new("Database names", existing?.Type == DatabaseList.FilterType.ExactMatch ? existing.Filter : null)
        {
            Required = true,
            Visible = () => mode.Id == "names",
            Hint = "Comma separated. Enter picks them from the server",
            EnterLabel = "Pick from server",
            OnEnter = field => PickDatabases(field, servers.First(s => s.Name == server.Id)),
        };
        // The validator wraps the pattern in a throwaway list with placeholder name and server,
        // reusing ValidateList to judge the pattern while it is typed.
        TextField pattern = new("Pattern", existing?.Type == DatabaseList.FilterType.Regex ? existing.Filter : null)
        {
            Required = true,
            Visible = () => mode.Id == "regex",
            Placeholder = "^tenant_",
            Hint = "Regular expression, matching ignores case. ^tenant_ matches every database starting with tenant_",
            Validator = p => WorkspaceEditor.ValidateList(new DatabaseList { Name = "x", Server = "x", Filter = p, Type = DatabaseList.FilterType.Regex }),
        };
        var description = new TextField("Description", existing?.Description);

        var form = new Form(existing is null ? "Database lists › Add list" : "Database lists › Edit " + existing.Name, [name, server, mode, databaseNames, pattern, description]);
        // When form.Edit() returns false, editing ends without saving. A continue reopens the same
        // field objects after a failed check or save.
        while (form.Edit())
        {
            // Exact names are normalised: " a, ,b " splits into a and b, entries are trimmed,
            // empties are dropped, and the result is stored as "a,b".
            DatabaseList list = new()
            {
                Name = name.Value,
                Server = server.Id!,
                Type = mode.Id == "regex" ? DatabaseList.FilterType.Regex : DatabaseList.FilterType.ExactMatch,
                Filter = mode.Id == "regex" ? pattern.Value : string.Join(",", databaseNames.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)),
                Description = description.Value,
            };

            // The assembled list is checked as a whole before saving, beyond the per-field
            // validators.
            var error = WorkspaceEditor.ValidateList(list);
            if (error is not null)
            {
                Ui.Flash(error, ok: false);
                continue;
            }

            try
            {
                // SaveList receives the old name so that a rename can carry over to jobs. The
                // returned count is reported only for edits; for example, 2 adds ", 2 job(s) now
                // use the new name".
                int updated = _editor.SaveList(list, existing?.Name);
                Ui.Flash(existing is null
                    ? $"Database list \"{list.Name}\" added"
                    : $"Database list \"{list.Name}\" saved" +
                      (updated > 0 ? $", {updated} job(s) now use the new name" : string.Empty));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                Ui.Flash(ex.Message, ok: false);
                continue;
            }

            // After a regex list is saved the user may preview what it matches. Exact lists skip
            // this step.
            if (list.Type == DatabaseList.FilterType.Regex && Confirm("Preview the databases the pattern matches?", true, null, false))
            {
                await PreviewAsync(list);
            }

            // The loop ends after one successful save.
            break;
        }
    }

    /// <summary>
    /// Runs from the Enter key of the Database names field. It waits synchronously on the busy task
    /// because the callback returns nothing.
    /// </summary>
    private void PickDatabases(TextField field, DatabaseServer server)
    {
        var (databases, error) = BusyAsync("Connecting to " + server.Name + "...",
            () => _checks.GetDatabasesAsync(server)).GetAwaiter().GetResult();
        if (error is not null)
        {
            Ui.Flash(error, ok: false);
            return;
        }

        if (databases.Count == 0)
        {
            Ui.Flash($"Server \"{server.Name}\" has no online databases", ok: false);
            return;
        }

        // Names already typed in the field are passed as the picker's current selection.
        var current = field.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        MultiField picker = new("Databases of " + server.Name, databases, current) { Minimum = 1 };
        picker.Enter();
        // The field is replaced only when something was picked. It is joined with ", ", which the
        // save step later turns into commas without spaces.
        if (picker.Selected.Count > 0)
        {
            field.Value = string.Join(", ", picker.Selected);
        }
    }
}
