/*
 * Runs the terminal screen that lists the workspace's delivery targets and lets the user add,
 * edit, delete or test-send each one. RunAsync rebuilds the name-sorted list on every pass and
 * sends each chosen action to a handler. DetailsAsync re-reads its target by name on every pass,
 * so changes made from it show up at once. Edit builds one form holding the fields of every target
 * type and hides those that do not match the chosen type. On submit it builds a new Target from
 * the chosen type's fields, validates it and saves it through the workspace editor, reopening the
 * form when either step fails.
 */
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Plugins;
using CALSAVO.Core.Secrets;
using CALSAVO.Core.Targets;
using CALSAVO.Core.Workspaces;
using CALSAVO.Tui.Framework;

namespace CALSAVO.Tui.Screens;

/// <summary>Add, edit and delete delivery targets (file, mail, webhook and plugin).</summary>
internal sealed class TargetsScreen
{
    private readonly CalsavoSession _session;
    private readonly WorkspaceEditor _editor;
    private readonly TargetDeliveryService _delivery;
    private readonly PluginCatalog _plugins;
    /// <summary>
    /// Holds the list view's position between passes of the loop in RunAsync, so the view can keep
    /// its place after an action returns.
    /// </summary>
    private readonly ListState _state = new();

    public TargetsScreen(CalsavoSession session, WorkspaceEditor editor, TargetDeliveryService delivery,
        PluginCatalog plugins)
    {
        _session = session;
        _editor = editor;
        _delivery = delivery;
        _plugins = plugins;
    }

    public async Task RunAsync()
    {
        // Only "back" leaves this loop; every other action returns here, and the items are read
        // again from the configuration so additions, edits and deletions appear.
        while (true)
        {
            var (action, target) = Views.List(
                "Targets",
                _state,
                columns: ["Name", "Type", "Destination", "Description"],
                items: Targets(),
                cells: t => [$"[bold]{Ui.Escape(t.Name)}[/]", t.Type.ToString(),
                    Ui.Escape(t.DescribeDestination()), $"[grey]{Ui.Escape(t.Description)}[/]"],
                actions:
                [
                    new ListAction('a', "add", "Add", false),
                    new ListAction('t', "test", "Send a test", true),
                    new ListAction('e', "edit", "Edit", true),
                    new ListAction('d', "delete", "Delete", true)
                ]);

            switch (action)
            {
                case "back":
                    return;
                case "add":
                    Edit(null);
                    break;
                case "open":
                    // These cases dereference target with !, relying on the list view to return a
                    // selected target for them.
                    await DetailsAsync(target!);
                    break;
                case "test":
                    await TestAsync(target!);
                    break;
                case "edit":
                    Edit(target!);
                    break;
                case "delete":
                    Delete(target!);
                    break;
            }
        }
    }

    /// <summary>
    /// Reports both a failed result and a thrown exception as a failure flash, so a delivery error
    /// never ends the screen loop of the caller.
    /// </summary>
    private async Task TestAsync(Target target)
    {
        try
        {
            var result = await Views.BusyAsync(
                $"Sending a test to {target.Name}...",
                () => _delivery.SendTestAsync(target, _session.Context.WorkingDirectory));

            Ui.Flash($"{target.Name}: {result.Message}", result.Succeeded);
        }
        catch (Exception ex)
        {
            Ui.Flash($"{target.Name}: {ex.Message}", false);
        }
    }

    private async Task DetailsAsync(Target target)
    {
        while (true)
        {
            // Looks the target up again by name because an edit or delete replaces the saved
            // target. If it was renamed or deleted, the lookup finds nothing and the details view
            // closes.
            var current = Targets().FirstOrDefault(t => t.Name == target.Name);
            if (current is null)
            {
                return;
            }
            target = current;

            List<(string Label, string? Value)> details =
            [
                ("Type", target.Type.ToString()),
                ("Destination", target.DescribeDestination())
            ];

            if (target.Type == Target.TargetType.Mail)
            {
                // An unset port is shown as the default, so the display matches what the mail
                // fields imply.
                details.Add(("SMTP server", $"{target.SmtpHost}:{target.SmtpPort ?? Target.DEFAULT_SMTP_PORT}"));
                details.Add(("From", target.From));
                details.Add(("Cc", target.Cc is null ? null : string.Join(", ", target.Cc)));
                // This default subject text must stay identical to the one in Edit, which stores a
                // subject equal to it as null.
                details.Add(("Subject", target.Subject ?? "CALSAVO {job}: {rows} rows from {databases} databases"));
            }

            if (target.Headers is not null)
            {
                details.AddRange(target.Headers.Select(h => ("Header", $"{h.Key}: {h.Value}")));
            }

            if (target.Settings is not null)
            {
                // The cast makes the tuple's value type string? so it fits the details list.
                details.AddRange(target.Settings.Select(s => (s.Key, (string?)s.Value)));
            }

            details.Add(("Description", target.Description));
            details.Add(("Used by jobs",
                string.Join(", ", _editor.JobsUsingTarget(target.Name))));

            var action = Views.Menu($"Targets › {target.Name}", Views.Details(details),
                [("Send a test", "test"), ("Edit", "edit"), ("Delete", "delete")]);
            switch (action)
            {
                case "test":
                    await TestAsync(target);
                    break;
                case "edit":
                    Edit(target);
                    break;
                case "delete":
                    // Delete returns false when the user declines, and the view then stays open on
                    // the same target.
                    if (Delete(target))
                    {
                        return;
                    }
                    break;
                // A null choice means the menu was left without picking an entry.
                case null:
                    return;
            }
        }
    }

    /// <summary>
    /// Lists the jobs that use the target in the confirmation, which defaults to no. It returns
    /// true only when the target was actually deleted.
    /// </summary>
    private bool Delete(Target target)
    {
        var users = _editor.JobsUsingTarget(target.Name);
        if (!Views.Confirm($"Delete target \"{target.Name}\"?", false,
            users.Count == 0
                ? null
                : $"Jobs {string.Join(", ", users)} deliver to it and fail until you change them."))
        {
            return false;
        }

        _editor.DeleteTarget(target.Name);
        Ui.Flash($"Target \"{target.Name}\" deleted", true);
        return true;
    }

    /// <summary>
    /// Builds a new list on each call, sorted by name with ordinal comparison that ignores case.
    /// </summary>
    private List<Target> Targets() => _session.Configuration.GetAllTargets()
        .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();

    private void Edit(Target? existing)
    {
        // These are the names of all saved targets. The validator also gets the edited target's
        // current name, so a rename check can treat that name differently.
        var names = Targets().Select(t => t.Name).ToList();

        // The setting of a plugin already saved. Editing replaces the whole target, so a value the dialog
        // did not show would be dropped unless it is kept.
        string? Current(string plugin, string name) =>
            existing?.Plugin == plugin && existing.Settings is not null && existing.Settings.TryGetValue(name, out var value) ? value : null;

        var name = new TextField("Name", existing?.Name)
        {
            Required = true,
            Validator = n => WorkspaceEditor.ValidateName(n, "Target", names, existing?.Name)
        };
        // Each choice id is an enum name, and the save loop parses it back with Enum.Parse, so the
        // ids must match TargetType exactly.
        var type = new ChoiceField("Type", new (string, string)[]
        {
            ($"File [grey]copies the files to a folder or share[/]", "File"),
            ($"Mail [grey]sends the files as attachments[/]", "Mail"),
            ($"Webhook [grey]sends each file to a URL[/]", "Webhook"),
            ($"Plugin [grey]a target plugin[/]", "Plugin")
        }, (existing?.Type ?? Target.TargetType.File).ToString());

        var directory = new PathField("Folder", existing?.Directory, directories: true)
        {
            Required = true,
            Visible = () => type.Id == Target.TargetType.File.ToString(),
            BaseDirectory = _session.Context.WorkingDirectory,
            Hint = "Absolute, or relative to the workspace. Enter browses"
        };

        var host = new TextField("SMTP server", existing?.SmtpHost)
        {
            Required = true,
            Visible = () => type.Id == Target.TargetType.Mail.ToString()
        };
        // A new target starts at the default port, and the field accepts only 1 to 65535.
        var port = new NumberField("Port", existing?.SmtpPort ?? Target.DEFAULT_SMTP_PORT, 1, 65535)
        {
            Visible = () => type.Id == Target.TargetType.Mail.ToString()
        };
        var security = new ChoiceField("Security", Enum.GetValues<Target.MailSecurity>()
            .Select(s => (s.ToString(), s.ToString())).ToList(),
            (existing?.Security ?? Target.MailSecurity.Auto).ToString())
        {
            Visible = () => type.Id == Target.TargetType.Mail.ToString()
        };
        var userName = new TextField("User name", existing?.UserName)
        {
            Visible = () => type.Id == Target.TargetType.Mail.ToString()
        };
        // Declared first so that its warning can read the field's own value.
        TextField? password = null;
        password = new TextField("Password", existing?.Password)
        {
            Visible = () => type.Id == Target.TargetType.Mail.ToString(),
            Placeholder = "{secret:smtp}",
            Hint = "Write {secret:name} to keep it in the credential store of this computer",
            Warning = () => PlainTextWarning(password!.Value)
        };

        var from = new TextField("From", existing?.From)
        {
            Required = true,
            Visible = () => type.Id == Target.TargetType.Mail.ToString()
        };
        // The saved list is joined with ", " and split again by Split, which also accepts
        // semicolons.
        var to = new TextField("To", existing?.To is null ? null : string.Join(", ", existing.To))
        {
            Required = true,
            Visible = () => type.Id == Target.TargetType.Mail.ToString(),
            Hint = "Comma separated"
        };
        var cc = new TextField("Cc", existing?.Cc is null ? null : string.Join(", ", existing.Cc))
        {
            Visible = () => type.Id == Target.TargetType.Mail.ToString(),
            Hint = "Comma separated"
        };
        var subject = new TextField("Subject", existing?.Subject)
        {
            Visible = () => type.Id == Target.TargetType.Mail.ToString(),
            Placeholder = "CALSAVO {job}: {rows} rows from {databases} databases",
            Hint = "Placeholders: {job} {rows} {databases} {failed} {date}"
        };

        var url = new TextField("URL", existing?.Url)
        {
            Required = true,
            Visible = () => type.Id == Target.TargetType.Webhook.ToString(),
            Hint = "Placeholders: {job} {file}"
        };

        var method = new ChoiceField("Method", new (string, string)[] { ("POST", "POST"), ("PUT", "PUT") },
            existing?.Method ?? "POST")
        {
            Visible = () => type.Id == Target.TargetType.Webhook.ToString()
        };

        var existingHeaders = existing?.Headers?.Select(h => $"{h.Key}: {h.Value}").ToList() ?? [];
        // Shows at least three header rows. Five saved headers give five rows, while one gives
        // three rows with two left blank.
        var headers = Enumerable.Range(0, Math.Max(3, existingHeaders.Count)).Select(i =>
        {
            TextField? header = null;
            header = new TextField($"Header {i + 1}", i < existingHeaders.Count ? existingHeaders[i] : null)
            {
                Visible = () => type.Id == Target.TargetType.Webhook.ToString(),
                Placeholder = i == 0 ? "Authorization: Bearer {secret:report-api}" : null,
                Validator = h => h.Contains(':') ? null : "Write a header as \"Name: value\"",
                Warning = () => PlainTextWarning(header!.Value.Contains(':')
                    ? header.Value[(header.Value.IndexOf(':') + 1)..] : string.Empty)
            };
            return header;
        }).ToList();

        // Sorted by manifest name, so the choice list and the settings fields below follow the
        // same order.
        var plugins = _plugins.Targets.OrderBy(p => p.Manifest.Name).ToList();
        var plugin = new ChoiceField("Plugin", plugins.Select(p =>
            (($"{Ui.Escape(p.Manifest.Name)} [grey]{Ui.Escape(p.Manifest.Description)}[/]", p.Manifest.Name)))
            .ToList(), existing?.Plugin)
        {
            Visible = () => type.Id == Target.TargetType.Plugin.ToString(),
            Hint = plugins.Count == 0
                ? $"No target plugins installed, see Plugins (7). Plugins folder: {_plugins.Directory}"
                : null
        };
        // Creates a field for each setting of each target plugin, visible only while that plugin
        // is chosen. A setting with a default is never required, and only the plugin already saved
        // gets its stored values back through Current.
        var settings = plugins.SelectMany(p => (p.Manifest.Settings ?? []).Select(setting =>
        {
            TextField? field = null;
            field = new TextField(setting.Label ?? setting.Name, Current(p.Manifest.Name, setting.Name))
            {
                Required = setting.Required && string.IsNullOrWhiteSpace(setting.Default),
                Placeholder = setting.Default,
                Hint = setting.Description,
                Visible = () => type.Id == Target.TargetType.Plugin.ToString() && plugin.Id == p.Manifest.Name,
                Warning = setting.Secret ? () => PlainTextWarning(field!.Value) : null
            };
            return (Plugin: p.Manifest.Name, setting.Name, Field: field);
        })).ToList();

        var description = new TextField("Description", existing?.Description);

        // The order of this list is the order of the form, with headers, plugin choice and plugin
        // settings appended after the webhook method.
        var fields = new List<Field>
        {
            name, type, directory, host, port, security, userName, password, from, to, cc, subject, url, method
        };
        fields.AddRange(headers);
        fields.Add(plugin);
        fields.AddRange(settings.Select(s => s.Field));
        fields.Add(description);

        var form = new Form(existing is null ? "Targets › Add target" : $"Targets › Edit {existing.Name}",
            fields.ToArray());

        // Each pass reopens the form with the values already entered. The loop ends when Edit
        // returns false or after a successful save.
        while (form.Edit())
        {
            // A new Target is built each time, so values typed into fields of other types are
            // never stored.
            var target = new Target
            {
                Name = name.Value,
                Type = Enum.Parse<Target.TargetType>(type.Id),
                Description = Empty(description.Value)
            };

            switch (target.Type)
            {
                case Target.TargetType.File:
                    target.Directory = directory.Value;
                    break;

                case Target.TargetType.Mail:
                    target.SmtpHost = host.Value;
                    // The default port is stored as null and any other number as entered, which
                    // keeps the default out of the saved target.
                    target.SmtpPort = port.Number == Target.DEFAULT_SMTP_PORT ? null : port.Number;
                    var mailSecurity = Enum.Parse<Target.MailSecurity>(security.Id);
                    // Auto is stored as null, the same as leaving security unset.
                    target.Security = mailSecurity == Target.MailSecurity.Auto ? null : mailSecurity;
                    target.UserName = Empty(userName.Value);
                    target.Password = Empty(password!.Value);
                    target.From = from.Value;
                    target.To = Split(to.Value);
                    target.Cc = Split(cc.Value);
                    // A blank subject, or one equal to the default text shown in the placeholder
                    // and the details view, is stored as null.
                    target.Subject = subject.Value.Length == 0 ||
                        subject.Value == "CALSAVO {job}: {rows} rows from {databases} databases"
                            ? null : subject.Value;
                    break;

                case Target.TargetType.Webhook:
                    target.Url = url.Value;
                    // POST is stored as null; only PUT is written out.
                    target.Method = method.Id == "POST" ? null : method.Id;

                    // A repeated name, in any case, keeps its first value.
                    var values = headers.Where(h => h.Value.Contains(':'))
                        .DistinctBy(h => h.Value[..h.Value.IndexOf(':')].Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(
                        h => h.Value[..h.Value.IndexOf(':')].Trim(),
                        h => h.Value[(h.Value.IndexOf(':') + 1)..].Trim(),
                        StringComparer.OrdinalIgnoreCase);

                    // Names and values are split at the first colon and trimmed, so "X-Key: a:b"
                    // gives name "X-Key" and value "a:b". Rows without a colon are skipped, and no
                    // headers at all is stored as null.
                    target.Headers = values.Count == 0 ? null : values;
                    break;

                case Target.TargetType.Plugin:
                    target.Plugin = Empty(plugin.Id);
                    // Only the chosen plugin's fields with text in them are kept, so blank
                    // settings and the fields of other plugins are left out.
                    var answers = settings.Where(s => s.Plugin == plugin.Id && s.Field.Value.Length > 0)
                        .ToDictionary(s => s.Name, s => s.Field.Value);
                    target.Settings = answers.Count == 0 ? null : answers;
                    break;
            }

            // A validation message keeps the dialog open with the entered values instead of
            // saving.
            var problem = WorkspaceEditor.ValidateTarget(target, _plugins);
            if (problem is not null)
            {
                Ui.Flash(problem, false);
                continue;
            }

            try
            {
                // Passes the old name so a rename replaces the saved target. The returned count is
                // the number of jobs that now use the new name, as the message reports.
                var jobs = _editor.SaveTarget(target, existing?.Name);
                Ui.Flash(existing is null
                    ? $"Target \"{target.Name}\" added. Press T to send a test"
                    : $"Target \"{target.Name}\" saved{(jobs > 0 ? $", {jobs} job(s) now use the new name" : string.Empty)}",
                    true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or InvalidOperationException)
            {
                Ui.Flash(ex.Message, false);
                continue;
            }
            // Reached only after a successful save.
            break;
        }
    }

    /// <summary>The warning shown under a secret value that has no {secret:} reference.</summary>
    static string? PlainTextWarning(string value) => SecretReference.HasPlainText(value)
        ? "Stored as plain text in the workspace. Write {secret:name} to keep it in the credential store"
        : null;

    /// <summary>
    /// Splits on commas and semicolons and drops empty or blank parts. "a@x, b@y; ;" gives ["a@x",
    /// "b@y"], and a blank value gives null instead of an empty list.
    /// </summary>
    internal static List<string>? Split(string value)
    {
        var list = value.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        return list.Count == 0 ? null : list;
    }

    /// <summary>
    /// Only a zero-length string becomes null; a value of spaces is kept as it is.
    /// </summary>
    internal static string? Empty(string value) => value.Length == 0 ? null : value;
}
