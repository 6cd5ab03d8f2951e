/*
 * Two license commands, refresh and deactivate, call the injected LicenseService and run inside a
 * shared wrapper. The wrapper turns a LicenseException into a red message and exit code 1. Refresh
 * prints a confirmation, then a label/value table built from the returned status and from the
 * service's own id, file path and server URL. Any other exception is not caught by the wrapper and
 * leaves the command unhandled.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CALSAVO.CLI.Settings;
using CALSAVO.Licensing;
using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Commands;

internal class LicenseRefreshCommand : AsyncCommand
{
    private readonly LicenseService _license;

    public LicenseRefreshCommand(LicenseService license)
    {
        _license = license;
    }

    public override async Task<int> ExecuteAsync([NotNull] CommandContext context)
    {
        return await LicenseOutput.RunAsync(async () =>
        {
            LicenseStatus status = await _license.RefreshAsync();
            AnsiConsole.MarkupLine("[green]License checked.[/] " + Markup.Escape(status.Message));
            LicenseOutput.Write(status, _license);
            // A successful check can still return 1 when the status does not allow running, so
            // scripts can tell a blocked license from a working one.
            return status.CanRun ? 0 : 1;
        });
    }
}

internal class LicenseDeactivateCommand : AsyncCommand
{
    private readonly LicenseService _license;

    public LicenseDeactivateCommand(LicenseService license)
    {
        _license = license;
    }

    public override async Task<int> ExecuteAsync([NotNull] CommandContext context)
    {
        return await LicenseOutput.RunAsync(async () =>
        {
            await _license.DeactivateAsync();
            AnsiConsole.MarkupLine("[green]This computer was deactivated.[/] The activation can be used on another computer.");
            // Only a completed DeactivateAsync reaches this line; a LicenseException from it
            // becomes exit code 1 in RunAsync.
            return 0;
        });
    }
}

internal static class LicenseOutput
{
    /// <summary>
    /// Catches only LicenseException; the action's return value passes through unchanged.
    /// </summary>
    public static async Task<int> RunAsync(System.Func<Task<int>> action)
    {
        try
        {
            return await action();
        }
        catch (LicenseException e)
        {
            AnsiConsole.MarkupLine("[red]" + Markup.Escape(e.Message) + "[/]");
            return 1;
        }
    }

    public static void Write(LicenseStatus status, LicenseService license)
    {
        // Hidden headers and no border make the two columns read as a label/value list, so the
        // column names stay empty.
        Table table = new Table().HideHeaders().Border(TableBorder.None);
        table.AddColumn(string.Empty);
        table.AddColumn(string.Empty);

        table.AddRow("[grey]State[/]", status.State.ToString());
        // Owner rows appear only when a user is known; a missing date within them shows as an
        // empty cell.
        if (status.User != null)
        {
            table.AddRow("[grey]Licensed to[/]", Markup.Escape(status.User));
            table.AddRow("[grey]Updates until[/]", status.UpdatesUntil?.ToString("yyyy-MM-dd") ?? string.Empty);
            // The token expiry is converted to local time before only its date part is printed.
            table.AddRow("[grey]Yearly check due[/]", status.TokenExpires?.LocalDateTime.ToString("yyyy-MM-dd") ?? string.Empty);
        }
        if (status.EvaluationDaysLeft.HasValue)
        {
            // HasValue is checked just above, so this prints a plain number.
            table.AddRow("[grey]Evaluation days left[/]", status.EvaluationDaysLeft.ToString()!);
        }
        table.AddRow("[grey]Computer id[/]", license.MachineId);
        table.AddRow("[grey]License file[/]", Markup.Escape(license.StatePath));
        table.AddRow("[grey]License server[/]", Markup.Escape(license.ServerUrl));

        AnsiConsole.Write(table);
    }
}
