/*
 * Three commands handle secrets that connection strings reference: set and delete act on the
 * resolver's writable store, and list scans the configured servers' connection strings. Set reads
 * the value from a hidden prompt, or from all of standard input when the console is not
 * interactive. List groups references by name ignoring case, shows which servers use each name and
 * whether it resolves on this machine, and warns about plain passwords. Each returns 0 on success
 * and 1 when there is no store, the value is empty, the secret is not stored, or a referenced
 * secret is missing.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using CALSAVO.Core;
using CALSAVO.Core.Secrets;
using CALSAVO.CLI.Settings;
using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Commands;

/// <summary>
/// Manages the secrets in the OS credential store. A connection string with
/// Password={secret:name} resolves the secret there
/// </summary>
internal class SecretSetCommand : Command<SecretSettings>
{
    private readonly SecretResolver _resolver;

    public SecretSetCommand(SecretResolver resolver)
    {
        _resolver = resolver;
    }

    public override int Execute([NotNull] CommandContext context, [NotNull] SecretSettings settings)
    {
        // With no writable store there is nowhere to save, so the message names the environment
        // variable for this secret as the alternative.
        var store = _resolver.WritableStore;
        if (store == null)
        {
            AnsiConsole.MarkupLine($"[red]No credential store is available on this machine.[/] Set environment variable [blue]{EnvironmentSecretStore.VariableName(settings.Name)}[/] instead.");
            return 1;
        }

        // Piped input is read to the end, and only trailing CR and LF are trimmed. "value\n"
        // stores "value", while inner newlines and trailing spaces are kept.
        var value = AnsiConsole.Profile.Capabilities.Interactive
            ? AnsiConsole.Prompt(new TextPrompt<string>($"Value of secret [blue]{Markup.Escape(settings.Name)}[/]:").Secret())
            : Console.In.ReadToEnd().TrimEnd('\r', '\n');

        // The check runs after trimming, so input that is only a newline is rejected.
        if (string.IsNullOrEmpty(value))
        {
            AnsiConsole.MarkupLine("[red]Secret value is empty[/]");
            return 1;
        }

        store.Set(settings.Name, value);

        AnsiConsole.MarkupLine($"[green]Secret {Markup.Escape(settings.Name)} saved to {Markup.Escape(store.DisplayName)}.[/] Use it in a connection string as [blue]{Markup.Escape(SecretReference.Format(settings.Name))}[/]");
        return 0;
    }
}

internal class SecretDeleteCommand : Command<SecretSettings>
{
    private readonly SecretResolver _resolver;

    public SecretDeleteCommand(SecretResolver resolver)
    {
        _resolver = resolver;
    }

    public override int Execute([NotNull] CommandContext context, [NotNull] SecretSettings settings)
    {
        var store = _resolver.WritableStore;

        // A missing store and a name the store does not hold give the same message and code 1,
        // because a false return from Delete counts as not found.
        if (store == null || !store.Delete(settings.Name))
        {
            AnsiConsole.MarkupLine($"[red]Secret {Markup.Escape(settings.Name)} is not stored in a credential store on this machine[/]");
            return 1;
        }

        AnsiConsole.MarkupLine($"Secret {Markup.Escape(settings.Name)} deleted from {Markup.Escape(store.DisplayName)}");
        return 0;
    }
}

internal class SecretListCommand : Command
{
    private readonly CalsavoSession _calsavoSession;
    private readonly SecretResolver _resolver;

    public SecretListCommand(CalsavoSession calsavoSession, SecretResolver resolver)
    {
        _calsavoSession = calsavoSession;
        _resolver = resolver;
    }

    public override int Execute([NotNull] CommandContext context)
    {
        var servers = _calsavoSession.Configuration.GetAllDatabaseServers();

        // Only server names are reported, never the connection strings themselves.
        var plainTextServers = servers.Where(s => SecretReference.ContainsPlainPassword(s.ConnectionString)).Select(s => s.Name).ToList();
        if (plainTextServers.Count > 0)
        {
            AnsiConsole.MarkupLine($"[yellow]Warning:[/] plain text password in servers: {Markup.Escape(string.Join(", ", plainTextServers))}. They work, but are stored in the workspace. Consider Password={{secret:name}} instead.");
        }

        // The (secret, server) pairs are grouped by secret name ignoring case, so prod-sql used by
        // A and PROD-SQL used by B form one row, "A, B", keyed by the first spelling met.
        var names = servers
            .SelectMany(server => SecretReference.FindNames(server.ConnectionString).Select(name => (name, server: server.Name)))
            .GroupBy(x => x.name, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // When no server references a secret, that is not an error, and the command returns 0.
        if (names.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]No server uses secrets.[/] Reference one in a connection string, e.g. [blue]Password={secret:prod-sql}[/]");
            return 0;
        }

        var table = new Table();
        table.AddColumn("Secret");
        table.AddColumn("Used by servers");
        table.AddColumn("Status on this machine");

        var missing = 0;

        foreach (var group in names)
        {
            // The resolver checks each name on this machine, and Source names where a set secret
            // was found.
            var status = _resolver.GetStatus(group.Key);

            if (!status.IsSet) missing++;

            table.AddRow(
                Markup.Escape(group.Key),
                Markup.Escape(string.Join(", ", group.Select(x => x.server))),
                status.IsSet
                    ? $"[green]Set[/] ({Markup.Escape(status.Source)})"
                    : $"[red]Missing[/] (calsavo secret set {Markup.Escape(group.Key)} or {EnvironmentSecretStore.VariableName(group.Key)})");
        }

        AnsiConsole.Write(table);

        // Any referenced secret that is missing makes the exit code 1, so a script can check a
        // machine's setup.
        return missing == 0 ? 0 : 1;
    }
}
