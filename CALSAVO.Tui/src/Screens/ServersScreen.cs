/*
 * Manages the workspace's database servers from a terminal screen. RunAsync loops over a
 * name-sorted list view and sends each key to details, test, edit, delete or browse, rebuilding
 * the list on every pass. EditAsync builds a form whose connection, file and folder fields switch
 * with the chosen type. On saving it warns about plain passwords, asks for missing secrets, can
 * test the connection, then saves through the editor. BrowseAsync gathers discovered servers,
 * either from a folder scan or from the cancellable background search in SearchAsync, and a chosen
 * result prefills EditAsync.
 */
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Secrets;
using CALSAVO.Core.Services.Discovery;
using CALSAVO.Core.Workspaces;
using CALSAVO.Tui.Framework;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CALSAVO.Tui.Screens;

/// <summary>
/// Lists, adds, edits, tests and deletes database servers, finds servers on
/// this computer and the network, and asks for the secrets their connection
/// strings refer to.
/// </summary>
internal sealed class ServersScreen
{
    private readonly CalsavoSession _session;
    private readonly WorkspaceEditor _editor;
    private readonly ConnectionChecks _checks;
    private readonly SecretResolver _secrets;
    /// <summary>
    /// Created once and passed to every Views.List call in RunAsync, so whatever the main list
    /// keeps in it carries over between redraws and returns from sub-screens.
    /// </summary>
    private readonly ListState _state = new();

    public ServersScreen(CalsavoSession session, WorkspaceEditor editor, ConnectionChecks checks, SecretResolver secrets)
    {
        _session = session;
        _editor = editor;
        _checks = checks;
        _secrets = secrets;
    }

    /// <summary>
    /// Not cached: callers call it again whenever they need the current set. The sort ignores case,
    /// so "alpha", "Beta", "gamma" come out in that order.
    /// </summary>
    private List<DatabaseServer> Servers() =>
        _session.Configuration.GetAllDatabaseServers().OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();

    public async Task RunAsync(string? start = null)
    {
        // Lets a caller open straight into add or browse. Afterwards the normal list loop still
        // runs, and any other value just shows the list.
        if (start == "add")
            await EditAsync(null);
        if (start == "browse")
            await BrowseAsync();

        while (true)
        {
            var servers = Servers();
            // Test, edit and delete are the actions marked true, and the cases below use the
            // returned server with "!", so they rely on a selected row.
            var (key, server) = Views.List("Servers", _state,
                new[] { "Name", "Type", "Description" }, servers,
                s => new[] { $"[bold]{Ui.Escape(s.Name)}[/]", Ui.Escape(ServerTypeInfo.Describe(s.ServerType)), $"[grey]{Ui.Escape(s.Description)}[/]" },
                [new ListAction('a', "add", "Add", false), new ListAction('b', "browse", "Browse", false),
                new ListAction('t', "test", "Test", true), new ListAction('e', "edit", "Edit", true), new ListAction('d', "delete", "Delete", true)],
                empty: "No servers yet. Press B to find servers on this computer and the network, or A to add one.");

            // Keys with no case, and a delete the user declines (the guard is false), fall through
            // and the list is drawn again.
            switch (key)
            {
                case "back": return;
                case "add":
                    await EditAsync(null);
                    break;
                case "browse":
                    await BrowseAsync();
                    break;
                case "open":
                    await DetailsAsync(server!);
                    break;
                case "test":
                    await TestAsync(server!);
                    break;
                case "edit":
                    await EditAsync(server);
                    break;
                case "delete" when Delete(server!):
                    break;
            }
        }
    }

    private async Task TestAsync(DatabaseServer server)
    {
        // Succeeded is passed as Flash's second argument, so a failed connection is flashed
        // differently from a successful one.
        var check = await Views.BusyAsync("Connecting to " + server.Name + "...", () => _checks.TestServerAsync(server));
        Ui.Flash($"{server.Name}: {check.Message}", check.Succeeded);
    }

    private async Task DetailsAsync(DatabaseServer server)
    {
        while (true)
        {
            // Looked up by name on each pass so changes made from this menu show. If the server
            // was deleted or renamed in EditAsync, the old name no longer matches and the screen
            // returns.
            var current = Servers().FirstOrDefault(s => s.Name == server.Name);
            if (current is null)
                return;
            server = current;
            var referenced = SecretReference.FindNames(server.ConnectionString);

            IRenderable card = Views.Details(
            [
                ("Type", ServerTypeInfo.Describe(server.ServerType)),
                ("Connection", server.ConnectionString),
                ("Description", server.Description),
                ("Secrets", string.Join(", ", referenced.Select(n => n + ": " + (_secrets.GetStatus(n).Source ?? "not set")))),
                ("Used by lists", string.Join(", ", _editor.ListsUsingServer(server.Name)))
            ]);

            var actions = new List<(string label, string? value)> { ("Test connection", "test"), ("Edit", "edit") };
            // "Set secrets" appears only when the connection string refers to at least one secret.
            if (referenced.Count > 0)
                actions.Add(("Set secrets", "secrets"));
            actions.Add(("Delete", "delete"));

            // A null choice means the menu was left. Delete leaves only when it was confirmed, and
            // every other choice redraws the card with fresh data.
            switch (Views.Menu("Servers › " + server.Name, card, actions))
            {
                case "test": await TestAsync(server); break;
                case "edit": await EditAsync(server); break;
                // onlyMissing is false here, so secrets that are already set are offered too and
                // can be replaced.
                case "secrets": AskSecrets(referenced, false); break;
                case "delete" when Delete(server): return;
                case null: return;
            }
        }
    }

    /// <summary>
    /// Returns true only when the server was actually deleted. Callers use this in "when" guards to
    /// decide whether to leave. The confirmation defaults to no, and it names the database lists
    /// that still use the server.
    /// </summary>
    private bool Delete(DatabaseServer server)
    {
        var listsUsing = _editor.ListsUsingServer(server.Name);
        if (!Views.Confirm($"Delete server \"{server.Name}\"?", false,
            listsUsing.Count > 0 ? $"Database lists {string.Join(", ", listsUsing)} use it and stop working until you change them." : null))
            return false;

        _editor.DeleteServer(server.Name);
        Ui.Flash($"Server \"{server.Name}\" deleted");
        return true;
    }

    /// <summary>
    /// Every folder type counts as a file type, plus the two single-file types. That is why the
    /// path field also checks !IsFolderType.
    /// </summary>
    private static bool IsFileType(DatabaseServer.DatabaseServerType type) =>
        IsFolderType(type) || type is DatabaseServer.DatabaseServerType.MSSQL_LOCALDB_FILE or DatabaseServer.DatabaseServerType.SQLITE_FILE;

    private static bool IsFolderType(DatabaseServer.DatabaseServerType type) =>
        type is DatabaseServer.DatabaseServerType.MSSQL_LOCALDB_FOLDER or DatabaseServer.DatabaseServerType.MSSQL_LOCALDB_FOLDER_RECURSIVE
            or DatabaseServer.DatabaseServerType.SQLITE_FOLDER or DatabaseServer.DatabaseServerType.SQLITE_FOLDER_RECURSIVE;

    private async Task EditAsync(DatabaseServer? existing, DiscoveredServer? found = null)
    {
        var names = Servers().Select(s => s.Name).ToList();
        var types = Enum.GetValues<DatabaseServer.DatabaseServerType>();

        // A discovered server gets its suggested name made unique against existing names. A new
        // manual server starts with an empty name.
        var name = new TextField("Name", existing?.Name ?? (found is null ? null : WorkspaceEditor.UniqueName(found.SuggestedName, names)))
        {
            Required = true,
            Validator = value => WorkspaceEditor.ValidateName(value, "Server", names, existing?.Name),
            Hint = "Letters, digits and dashes, used by database lists"
        };

        // Declared first because the Visible lambdas and the local Type() read type.Id. They only
        // run after the assignment at the ChoiceField below.
        ChoiceField type = null!;
        // Precedence is the existing server, then the discovered one, then MSSQL.
        var serverTypeValue = existing?.ServerType ?? found?.ServerType ?? DatabaseServer.DatabaseServerType.MSSQL;
        var initialConnection = existing?.ConnectionString ?? found?.ConnectionString;

        // A connection string, or for file and folder types a path: only the
        // field that fits the chosen type is shown in the form.
        var connection = new TextField("Connection string", IsFileType(serverTypeValue) ? null : initialConnection)
        {
            Required = true,
            Visible = () => !IsFileType(Type()),
            Placeholder = ServerTypeInfo.ConnectionStringExample(serverTypeValue),
            Hint = "Write passwords as {secret:name}: they are kept in the credential store of this computer, not in the workspace"
        };

        // For file and folder types, the path and folder fields both start with the stored value,
        // and only the one that fits the type is shown. Editing a SQLITE_FOLDER server, for
        // example, puts its folder in both, but only the folder field is visible.
        var path = new PathField("Database file", IsFileType(serverTypeValue) ? initialConnection : null, directories: false)
        {
            Required = true,
            Visible = () => IsFileType(Type()) && !IsFolderType(Type()),
            Extensions = [".db", ".sqlite", ".sqlite3", ".mdf"],
            Hint = "Enter browses, or type the path"
        };

        var folder = new PathField("Database folder", IsFileType(serverTypeValue) ? initialConnection : null, directories: true)
        {
            Required = true,
            Visible = () => IsFolderType(Type()),
            Hint = "Enter browses, or type the path. Every database file in it is a database"
        };

        type = new ChoiceField("Type", types.Select(t => ($"{t} [grey]{Ui.Escape(ServerTypeInfo.Describe(t))}[/]", t.ToString())).ToList(), serverTypeValue.ToString())
        {
            // The placeholder set at construction used the initial type, so it is refreshed
            // whenever the choice changes.
            Changed = () => connection.Placeholder = ServerTypeInfo.ConnectionStringExample(Type())
        };
        var description = new TextField("Description", existing?.Description ?? found?.SuggestedDescription);
        var test = new ToggleField("Test before saving", true);

        var form = new Form(existing is null ? "Servers › Add server" : $"Servers › Edit {existing.Name}",
            [name, type, connection, path, folder, description, test])
        {
            // A found server has no credentials, so the user is told to check
            // the user name and that the password is asked for on saving.
            Intro = found is { NeedsCredentials: true }
                ? new Markup("[yellow]Check the user name in the connection string. The password is asked for when you save and kept as a secret.[/]")
                : null
        };

        // Editing ends without saving when form.Edit returns false. Each "continue" below goes
        // back to form.Edit with the same field objects.
        while (form.Edit())
        {
            // The stored connection string comes from the folder field for folder types, the path
            // field for other file types, and the connection field otherwise. An empty description
            // is stored as null.
            var server = new DatabaseServer
            {
                Name = name.Value,
                ServerType = Type(),
                ConnectionString = IsFolderType(Type()) ? folder.Value : IsFileType(Type()) ? path.Value : connection.Value,
                Description = description.Value.Length == 0 ? null : description.Value
            };

            // A plain password in the connection string is easy to commit
            // with the workspace.
            if (SecretReference.ContainsPlainPassword(server.ConnectionString) &&
                !Views.Confirm("Keep the password as plain text in the workspace?", false,
                    "The connection string contains a password in plain text. It is saved in the workspace and ends up in Git if the workspace is committed. Prefer Password={secret:name} with the value stored on this machine (calsavo secret set name), or integrated security.", false))
                continue;

            // Runs before the test so that a connection using new secrets can succeed. Only
            // secrets that are not set yet are asked for.
            AskSecrets(SecretReference.FindNames(server.ConnectionString), onlyMissing: true);

            // A failed test asks "Save anyway?" with default no, and declining returns to the
            // form.
            if (test.Value)
            {
                var check = await Views.BusyAsync("Connecting...", () => _checks.TestServerAsync(server));
                if (!check.Succeeded && !Views.Confirm("Save anyway?", false, check.Message))
                    continue;
            }

            try
            {
                // The old name is passed so a rename can be applied. The returned count is the
                // number of database lists moved to the new name, e.g. renaming a server used by
                // two lists flashes "…saved, 2 database list(s) now use the new name".
                var updated = _editor.SaveServer(server, existing?.Name);
                Ui.Flash(existing is null
                    ? $"Server \"{server.Name}\" added"
                    : $"Server \"{server.Name}\" saved" + (updated > 0 ? $", {updated} database list(s) now use the new name" : string.Empty));
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                Ui.Flash(exception.Message, false);
            }
        }

        // Parses the choice field's current Id, which holds an enum name produced by t.ToString()
        // above.
        DatabaseServer.DatabaseServerType Type() => Enum.Parse<DatabaseServer.DatabaseServerType>(type.Id);
    }

    /// <summary>
    /// Asks for the values behind secret references in a form. On a machine
    /// without a credential store there is nowhere to put them, so the user
    /// is told to set them as environment variables instead.
    /// </summary>
    private void AskSecrets(IReadOnlyList<string> names, bool onlyMissing)
    {
        // With onlyMissing false, every name is kept. With true, names whose status is already set
        // are dropped.
        var toSet = names.Where(n => !onlyMissing || !_secrets.GetStatus(n).IsSet).ToList();
        if (toSet.Count == 0)
            return;

        // With no writable store, the user is shown the environment variable name for each secret
        // instead of a form.
        var store = _secrets.WritableStore;
        if (store is null)
        {
            Views.Message("Secrets", new Markup(
                "This computer has no credential store (on Linux servers without a desktop, Secret Service is usually missing).\n\n" +
                "Set the secrets as environment variables of the user that runs CALSAVO and the CALSAVO agent:\n\n" +
                string.Join("\n", toSet.Select(n => $"  [deepskyblue1]{Ui.Escape(EnvironmentSecretStore.VariableName(n))}[/]"))));
            return;
        }

        // Each field's label is the secret name, and the save loop below uses that label as the
        // store key.
        var fields = toSet.Select(n => new TextField(n) { Secret = true, Hint = _secrets.GetStatus(n).IsSet ? "Already set, leave empty to keep it" : "Leave empty to set it later" }).ToArray();
        var form = new Form("Secrets", fields)
        {
            Intro = new Markup("Values are saved in [bold]" + Ui.Escape(store.DisplayName) + "[/] of this computer, never in the workspace."),
            SaveLabel = "Save secrets"
        };
        if (!form.Edit())
            return;

        // Empty fields are skipped, so secrets that were left blank keep their stored value.
        foreach (var field in fields.Where(f => f.Value.Length > 0))
            store.Set(field.Label, field.Value);
        // Counts only the non-empty fields, e.g. three fields with two filled in give "2 secret(s)
        // saved".
        Ui.Flash($"{fields.Count(f => f.Value.Length > 0)} secret(s) saved in {store.DisplayName}");
    }

    /// <summary>
    /// Finds servers on this computer and on the local network, and lets the
    /// user turn one into a saved server.
    /// </summary>
    private async Task BrowseAsync()
    {
        var where = Views.Menu("Servers › Browse servers", new Markup(
            "CALSAVO finds SQL Server, PostgreSQL, MySQL and MariaDB servers, and SQLite and SQL Server database files. Credentials are never found, you add them after."),
            [("This computer", "local"), ("This computer and the local network", "network"), ("Database files in a folder...", "folder")]);
        // Null means the menu was left without a choice.
        if (where is null)
            return;

        List<DiscoveredServer> found = [];

        if (where == "folder")
        {
            // The browser starts in the session's working directory and returns null when
            // cancelled.
            var folder = FileBrowser.Choose("Folder with database files", _session.Context.WorkingDirectory, folders: true, extensions: []);
            if (folder is null)
                return;

            // FindFiles is synchronous, and wrapping it in Task.FromResult lets it run inside the
            // busy view. Limit 200 is passed as its limit argument.
            found = [..await Views.BusyAsync("Looking for database files...",
                () => Task.FromResult(ServerDiscovery.FindFiles(folder, limit: 200)))];
        }
        else
        {
            found = await SearchAsync(network: where == "network");
        }

        if (found.Count == 0)
        {
            Ui.Flash(where == "folder" ? "No database files found in the folder" : "No servers found", false);
            return;
        }

        // A fresh ListState keeps this result list apart from the main list's state. No actions
        // are given, so only open and back apply.
        var state = new ListState();
        var (key, server) = Views.List("Servers › Found", state,
            ["Type", "Address", "Version", "Found by"], found,
            s => [Ui.Escape(ServerTypeInfo.Describe(s.ServerType)), $"[bold]{Ui.Escape(s.Address)}[/]", Ui.Escape(s.Version), $"[grey]{Ui.Escape(s.Source)}[/]"],
            [], new Markup($"Found {found.Count}. Press Enter to add one as a server."));

        // Only opening a row leads on: the discovered server prefills a new server form, and
        // afterwards control goes back to the caller's loop.
        if (key == "open" && server is not null)
            await EditAsync(null, server);
    }

    /// <summary>
    /// Runs the network scan on a background thread while the screen keeps
    /// drawing, so the user can stop it with Esc.
    /// </summary>
    private async Task<List<DiscoveredServer>> SearchAsync(bool network)
    {
        // Shared between the background task, which adds to it, and the drawing loop, which reads
        // it, so both lock on the list itself.
        var found = new List<DiscoveredServer>();
        using var cts = new CancellationTokenSource();

        // Task.Run keeps discovery off this thread so the loop below can keep redrawing and
        // reading keys.
        var task = Task.Run(async () =>
        {
            await foreach (var server in new ServerDiscovery().DiscoverAsync(new ServerDiscoveryOptions { ScanLocalSubnet = network }, cts.Token))
            {
                lock (found)
                    found.Add(server);
            }
        });

        var frame = 0;
        // Redraws roughly every 100 ms, the WaitKey timeout, until the task ends. Esc only cancels
        // the token, so the loop keeps going until discovery notices and the task completes.
        while (!task.IsCompleted)
        {
            var table = new Table().Border(TableBorder.Simple).BorderColor(Color.Grey35).Expand();
            table.AddColumns("[grey]Type[/]", "[grey]Address[/]", "[grey]Version[/]", "[grey]Found by[/]");
            lock (found)
            {
                foreach (var server in found)
                    table.AddRow(Ui.Escape(ServerTypeInfo.Describe(server.ServerType)), Ui.Escape(server.Address), Ui.Escape(server.Version), $"[grey]{Ui.Escape(server.Source)}[/]");
            }

            // frame rises on each redraw to step the spinner animation.
            var spinner = Views.SpinnerFrame(frame++);
            Ui.Show("Servers › Browse servers", new Rows(
                new Markup($"[deepskyblue1]{spinner}[/] Searching {(network ? "this computer and the local network" : "this computer")}... {found.Count} found"),
                Text.Empty,
                table), ("Esc", "Stop"));

            if (Ui.WaitKey(TimeSpan.FromMilliseconds(100)) is { Key: ConsoleKey.Escape })
                cts.Cancel();
        }

        // If cancellation ends the task with OperationCanceledException, that is swallowed and the
        // servers found so far are returned. Other exceptions propagate.
        try { await task; }
        catch (OperationCanceledException) { }
        return found;
    }
}
