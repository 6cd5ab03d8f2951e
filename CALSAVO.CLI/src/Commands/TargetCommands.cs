/*
 * Implements the target commands: add, edit, delete, list and test. Add and edit share one path
 * through TargetEditor. Apply copies the given options onto a new or loaded target. PromptMissing
 * then asks for whatever the chosen type still lacks. Save clears the fields of other types,
 * validates the target, stores it and warns about credentials kept in plain text. Delete warns
 * about jobs still naming the removed target, list prints a sorted table, and test sends a trial
 * delivery through TargetDeliveryService; each command returns 0 on success and 1 on failure as
 * its exit code.
 */
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Plugins;
using CALSAVO.Core.Secrets;
using CALSAVO.Core.Targets;
using CALSAVO.CLI.Settings;
using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Commands;

/// <summary>
/// Creates and updates targets, asking only for what is missing.
/// </summary>
internal static class TargetEditor
{
    /// <summary>
    /// Applies the command line values onto the target.
    /// </summary>
    public static void Apply(Target target, AddEditTargetSettings settings)
    {
        // A blank or missing type keeps the current one; Enum.Parse matches the enum name ignoring
        // case, so "mail" and "Mail" both select Mail.
        if (!string.IsNullOrWhiteSpace(settings.Type))
        {
            target.Type = Enum.Parse<Target.TargetType>(settings.Type, ignoreCase: true);
        }

        // Each option left out (null) keeps the stored value, so an edit changes only what was
        // given; fields belonging to other types are left alone here and dropped later in Save.
        target.Description = settings.Description ?? target.Description;
        target.Directory = settings.Directory ?? target.Directory;
        target.SmtpHost = settings.SmtpHost ?? target.SmtpHost;
        target.SmtpPort = settings.SmtpPort ?? target.SmtpPort;
        target.Security = string.IsNullOrWhiteSpace(settings.Security) ? target.Security : Enum.Parse<Target.MailSecurity>(settings.Security, ignoreCase: true);
        target.UserName = settings.UserName ?? target.UserName;
        target.Password = settings.Password ?? target.Password;
        target.From = settings.From ?? target.From;
        // A given recipient list replaces the old one rather than adding to it: "a@x, ,b@y"
        // becomes [a@x, b@y], and an empty string yields an empty list.
        target.To = settings.To != null ? SplitList(settings.To) : target.To;
        target.Cc = settings.Cc != null ? SplitList(settings.Cc) : target.Cc;
        target.Subject = settings.Subject ?? target.Subject;
        target.Url = settings.Url ?? target.Url;
        target.Method = settings.Method ?? target.Method;

        // Given headers replace the whole dictionary. Each entry splits at its first colon, so
        // "X-Sig: a:b" gives name X-Sig and value a:b, both trimmed. When a name repeats in any
        // letter case, DistinctBy keeps the first entry, so ToDictionary never sees a duplicate
        // key.
        if (settings.Headers is { Length: > 0 })
        {
            target.Headers = settings.Headers
                .DistinctBy(header => header[..header.IndexOf(':')].Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                header => header[..header.IndexOf(':')].Trim(), 
                header => header[(header.IndexOf(':') + 1)..].Trim());
        }

        target.Plugin = settings.Plugin ?? target.Plugin;

        // Unlike headers, plugin settings merge into the existing ones. Each name=value splits at
        // the first equals sign; the name is trimmed but the value is kept as typed. A later entry
        // with the same name overwrites an earlier one.
        if (settings.PluginSettings is { Length: > 0 })
        {
            target.Settings ??= new();
            foreach (var setting in settings.PluginSettings)
            {
                target.Settings[setting[..setting.IndexOf('=')].Trim()] = setting[(setting.IndexOf('=') + 1)..];
            }
        }
    }

    /// <summary>
    /// Asks for anything the target still needs, like required plugin settings, a webhook URL or a folder.
    /// </summary>
    public static void PromptMissing(Target target, PluginCatalog plugins)
    {
        // Only fields still blank after Apply are asked for, so values given as options are never
        // asked again; a type with nothing missing prompts nothing.
        switch (target.Type)
        {
            case Target.TargetType.File:
                if (string.IsNullOrWhiteSpace(target.Directory))
                {
                    target.Directory = AnsiConsole.Ask<string>("Folder to copy output files to:");
                }
                break;

            case Target.TargetType.Mail:
                if (string.IsNullOrWhiteSpace(target.SmtpHost))
                {
                    target.SmtpHost = AnsiConsole.Ask<string>("SMTP host:");
                }
                if (string.IsNullOrWhiteSpace(target.From))
                {
                    target.From = AnsiConsole.Ask<string>("Sender address (from):");
                }
                // A null list and an empty one both count as missing.
                if (target.To is null or { Count: 0 })
                {
                    target.To = SplitList(AnsiConsole.Ask<string>("Recipients (to, comma-separated):"));
                }
                break;

            case Target.TargetType.Webhook:
                if (string.IsNullOrWhiteSpace(target.Url))
                {
                    target.Url = AnsiConsole.Ask<string>("Webhook URL:");
                }
                break;

            case Target.TargetType.Plugin:
                var installed = plugins.Targets.ToList();
                if (string.IsNullOrWhiteSpace(target.Plugin))
                {
                    // With no plugin installed and none named, nothing is asked and Plugin stays
                    // blank for Save's validation to deal with.
                    if (installed.Count == 0)
                    {
                        break;
                    }
                    // Choices are manifest names, so the stored Plugin is the same name Find looks
                    // up below.
                    target.Plugin = AnsiConsole.Prompt(new SelectionPrompt<string>()
                        .Title("Target [green]plugin[/]?")
                        .AddChoices(installed.Select(p => p.Manifest.Name)));
                }
                // An unknown plugin name makes Find return null, so the loop runs over an empty
                // list and no settings are asked. Only required settings without a default whose
                // current value is blank are prompted. Settings is created only once the manifest
                // lists at least one setting.
                foreach (var setting in plugins.Find(target.Plugin)?.Manifest.Settings ?? new())
                {
                    target.Settings ??= new();
                    if (setting is { Required: true, Default: null } && string.IsNullOrWhiteSpace(target.Settings.GetValueOrDefault(setting.Name)))
                    {
                        var label = setting.Label ?? setting.Name;
                        // The doubled braces print a literal {secret:name}, and the label is
                        // escaped because Spectre.Console would read square brackets in it as
                        // markup.
                        target.Settings[setting.Name] = AnsiConsole.Ask<string>(setting.Secret
                            ? $"{Markup.Escape(label)} (write {{secret:name}} and set it with calsavo secret set name):"
                            : $"{Markup.Escape(label)}:");
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Fragments matched as substrings, ignoring case, against header and setting names in
    /// WarnAboutPlainSecrets; for example, X-Api-Key matches "key".
    /// </summary>
    private static readonly string[] SENSITIVE_HEADER_PARTS = ["auth", "key", "token", "secret"];
    private static readonly string[] SENSITIVE_SETTING_PARTS = ["password", "key", "token", "secret"];

    /// <summary>
    /// Drops credentials and values that only apply to another target type (the SMTP password of a removed e-mail setup, a webhook authorization header of a folder, ...).
    /// </summary>
    public static void ClearOtherTypes(Target target)
    {
        // Each block nulls one type's fields unless the target is of that type, so only the
        // current type's group survives; a target switched from Mail to Webhook loses its SMTP
        // password and recipients.
        if (target.Type != Target.TargetType.File)
        {
            target.Directory = null;
        }

        if (target.Type != Target.TargetType.Mail)
        {
            target.SmtpHost = null;
            target.SmtpPort = null;
            target.Security = null;
            target.UserName = null;
            target.Password = null;
            target.From = null;
            target.To = null;
            target.Cc = null;
            target.Subject = null;
        }

        if (target.Type != Target.TargetType.Webhook)
        {
            target.Url = null;
            target.Method = null;
            target.Headers = null;
        }

        if (target.Type != Target.TargetType.Plugin)
        {
            target.Plugin = null;
            target.Settings = null;
        }
    }

    /// <summary>
    /// Clears the stale values, checks the target and stores it in the workspace, warning about plain text credentials.
    /// Returns 0 on success or 1 and an error message when the target is invalid.
    /// </summary>
    public static int Save(CalsavoSession session, Target target, string successMessage)
    {
        // Clearing comes first so stale fields from another type neither affect validation nor get
        // written to the workspace.
        ClearOtherTypes(target);

        // A non-null problem text means the target is invalid; it is printed and nothing is
        // stored.
        var problem = TargetValidator.Validate(target);
        if (problem is not null)
        {
            AnsiConsole.MarkupLine("[red]" + Markup.Escape(problem) + "[/]");
            return 1;
        }

        session.Configuration.AddOrUpdateTarget(target);
        AnsiConsole.MarkupLine("[green]" + Markup.Escape(successMessage) + "[/]");
        // The warning follows the store and does not change the result, so the target is saved
        // even when credentials are in plain text.
        WarnAboutPlainSecrets(target);
        return 0;
    }

    /// <summary>
    /// Credentials typed in directly are kept in the workspace configuration in plain text;
    /// nudges the user towards secret references.
    /// </summary>
    public static void WarnAboutPlainSecrets(Target target)
    {
        // Collects labels such as "password" or "header Authorization" for values that
        // SecretReference.HasPlainText reports as plain. A header or setting is checked only when
        // its name contains one of the sensitive fragments.
        var plain = new List<string>();
        if (SecretReference.HasPlainText(target.Password))
        {
            plain.Add("password");
        }
        plain.AddRange((target.Headers ?? new()).Where(h =>
            SENSITIVE_HEADER_PARTS.Any(p => h.Key.Contains(p, StringComparison.OrdinalIgnoreCase)) && SecretReference.HasPlainText(h.Value))
            .Select(h => $"header {h.Key}"));
        plain.AddRange((target.Settings ?? new()).Where(s =>
            SENSITIVE_SETTING_PARTS.Any(p => s.Key.Contains(p, StringComparison.OrdinalIgnoreCase)) && SecretReference.HasPlainText(s.Value))
            .Select(s => $"setting {s.Key}"));

        // Prints one combined warning, e.g. "password, setting apiKey stored in plain text ...",
        // and nothing when no checked value is plain.
        if (plain.Count > 0)
        {
            AnsiConsole.MarkupLine("[yellow]Warning:[/] " + Markup.Escape(string.Join(", ", plain))
                + " stored in plain text in the workspace. Prefer {secret:name} with the value set by calsavo secret set name.");
        }
    }

    /// <summary>
    /// Splits on commas, trims each entry and drops empty ones.
    /// </summary>
    public static List<string> SplitList(string value) =>
        value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}

/// <summary>
/// Creates a target under the name given on the command line and fails when that name is taken.
/// </summary>
internal class AddTargetCommand : Command<AddEditTargetSettings>
{
    private readonly CalsavoSession _calsavoSession;
    private readonly PluginCatalog _plugins;

    public AddTargetCommand(CalsavoSession calsavoSession, PluginCatalog plugins)
    {
        _calsavoSession = calsavoSession;
        _plugins = plugins;
    }

    public override int Execute(CommandContext context, AddEditTargetSettings settings)
    {
        // Names are compared ignoring case, so adding "Backup" fails when "backup" exists. The
        // check runs before any prompt, so the user types nothing in vain.
        if (_calsavoSession.Configuration.GetAllTargets().Any(t => string.Equals(t.Name, settings.Name, StringComparison.OrdinalIgnoreCase)))
        {
            AnsiConsole.MarkupLine($"[red]Target \"{Markup.Escape(settings.Name)}\" already exists![/] Use calsavo edit target to change it.");
            return 1;
        }

        var target = new Target { Name = settings.Name };
        // The type is picked from a list only when no type option was given; otherwise Apply
        // parses it.
        if (string.IsNullOrWhiteSpace(settings.Type))
        {
            target.Type = AnsiConsole.Prompt(new SelectionPrompt<Target.TargetType>()
                .Title("Target [green]type[/]?")
                .AddChoices(Enum.GetValues<Target.TargetType>()));
        }
        // Order matters: PromptMissing looks at the type and fields set by Apply, and Save then
        // strips fields of other types.
        TargetEditor.Apply(target, settings);
        TargetEditor.PromptMissing(target, _plugins);
        return TargetEditor.Save(_calsavoSession, target, "Target added successfully!");
    }
}

internal class EditTargetCommand : Command<AddEditTargetSettings>
{
    private readonly CalsavoSession _calsavoSession;
    private readonly PluginCatalog _plugins;

    public EditTargetCommand(CalsavoSession calsavoSession, PluginCatalog plugins)
    {
        _calsavoSession = calsavoSession;
        _plugins = plugins;
    }

    public override int Execute(CommandContext context, AddEditTargetSettings settings)
    {
        // The loaded target is changed in place and written back by Save through
        // AddOrUpdateTarget.
        var target = ConfigurationLookup.Find(() => _calsavoSession.Configuration.GetTarget(settings.Name));
        if (target is null)
        {
            AnsiConsole.MarkupLine($"[red]Target \"{Markup.Escape(settings.Name)}\" does not exist![/]");
            return 1;
        }
        TargetEditor.Apply(target, settings);
        TargetEditor.PromptMissing(target, _plugins);
        return TargetEditor.Save(_calsavoSession, target, "Target updated successfully!");
    }
}

internal class DeleteTargetCommand : Command<DeleteCommandSettings>
{
    private readonly CalsavoSession _calsavoSession;

    public DeleteTargetCommand(CalsavoSession calsavoSession)
    {
        _calsavoSession = calsavoSession;
    }

    public override int Execute(CommandContext context, DeleteCommandSettings settings)
    {
        var target = ConfigurationLookup.Find(() => _calsavoSession.Configuration.GetTarget(settings.Name));
        if (target is null)
        {
            AnsiConsole.MarkupLine($"[red]Target \"{Markup.Escape(settings.Name)}\" does not exist![/]");
            return 1;
        }

        // Referencing jobs are gathered before the delete. The delete goes ahead regardless, and a
        // warning only lists those jobs, with exit code 0.
        var jobs = _calsavoSession.Configuration.GetAllJobs().Where(j => j.Targets?.Contains(target.Name) ?? false).Select(j => j.Name).ToList();
        _calsavoSession.Configuration.DeleteTarget(target.Name);
        AnsiConsole.MarkupLine("Target deleted");
        if (jobs.Count > 0)
        {
            AnsiConsole.MarkupLine("[yellow]Warning:[/] jobs " + Markup.Escape(string.Join(", ", jobs)) + " still reference it and will fail until updated (calsavo edit job <name> --targets ...)");
        }
        return 0;
    }
}

internal class ListTargetsCommand : Command
{
    private readonly CalsavoSession _calsavoSession;

    public ListTargetsCommand(CalsavoSession calsavoSession)
    {
        _calsavoSession = calsavoSession;
    }

    public override int Execute(CommandContext context)
    {
        var targets = _calsavoSession.Configuration.GetAllTargets();
        // An empty workspace is not an error.
        if (targets.Length == 0)
        {
            AnsiConsole.MarkupLine("[yellow]No targets found.[/] Output files are written to the workspace output folder only.");
            return 0;
        }

        var table = new Table();
        table.AddColumn("Name");
        table.AddColumn("Type");
        table.AddColumn("Destination");
        table.AddColumn("Description");
        // Rows are sorted by name ignoring case. User-entered text is escaped so brackets in names
        // or descriptions show literally instead of being parsed as markup.
        foreach (var target in targets.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            table.AddRow(Markup.Escape(target.Name), target.Type.ToString(), Markup.Escape(target.DescribeDestination()), Markup.Escape(target.Description ?? string.Empty));
        }
        AnsiConsole.Write(table);
        return 0;
    }
}

/// <summary>
/// Takes only the target name from DeleteCommandSettings and sends one trial delivery to that
/// target.
/// </summary>
internal class TestTargetCommand : AsyncCommand<DeleteCommandSettings>
{
    private readonly CalsavoSession _calsavoSession;
    private readonly TargetDeliveryService _delivery;

    public TestTargetCommand(CalsavoSession calsavoSession, TargetDeliveryService delivery)
    {
        _calsavoSession = calsavoSession;
        _delivery = delivery;
    }

    public override async Task<int> ExecuteAsync(CommandContext context, DeleteCommandSettings settings)
    {
        var target = ConfigurationLookup.Find(() => _calsavoSession.Configuration.GetTarget(settings.Name));
        if (target is null)
        {
            AnsiConsole.MarkupLine($"[red]Target \"{Markup.Escape(settings.Name)}\" does not exist![/]");
            return 1;
        }

        // The trial delivery runs relative to the session's working directory, and the exit code
        // follows result.Succeeded.
        var result = await _delivery.SendTestAsync(target, _calsavoSession.Context.WorkingDirectory);
        AnsiConsole.MarkupLine(result.Succeeded
            ? "[green]Test succeeded:[/] " + Markup.Escape(result.Message)
            : "[red]Test failed:[/] " + Markup.Escape(result.Message));
        return result.Succeeded ? 0 : 1;
    }
}
