/*
 * Two license commands sharing a LicenseService. Activate takes a key from its argument, else from
 * CALSAVO_LICENSE_KEY, else from a prompt, and runs the activation inside LicenseOutput.RunAsync.
 * Status reads the current status and turns CanRun into the exit code. Both finish by printing the
 * status with LicenseOutput.Write.
 */
using CALSAVO.Licensing;
using Spectre.Console;
using Spectre.Console.Cli;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace CALSAVO.CLI.Commands;

// `calsavo license activate [key]`: the key comes interactively, from the argument or from CALSAVO_LICENSE_KEY
internal class LicenseKeySettings : CommandSettings
{
    /// <summary>
    /// Optional positional argument. It is null when omitted, which lets the environment variable
    /// apply.
    /// </summary>
    [CommandArgument(0, "[key]")]
    [Description("License key from your order mail, e.g. CALSAVO-ABCDE-FGHJK-LMNPQ-RSTUV. Taken from CALSAVO_LICENSE_KEY when omitted")]
    public string? Key { get; set; }
}

internal class LicenseActivateCommand(LicenseService license) : AsyncCommand<LicenseKeySettings>
{
    private readonly LicenseService _license = license;

    public override async Task<int> ExecuteAsync(CommandContext context, LicenseKeySettings settings)
    {
        // A given argument wins even when the variable is set. An empty argument bypasses the
        // variable and goes straight to the prompt.
        var key = settings.Key ?? Environment.GetEnvironmentVariable("CALSAVO_LICENSE_KEY");

        if (string.IsNullOrWhiteSpace(key))
        {
            key = AnsiConsole.Ask<string>("License key:");
        }

        // The lambda returns 0 after a successful activation. What RunAsync returns otherwise is
        // decided there.
        return await LicenseOutput.RunAsync(async () =>
        {
            var status = await _license.ActivateAsync(key);

            AnsiConsole.MarkupLine($"[green]Activated.[/] {Markup.Escape(status.Message)}");

            LicenseOutput.Write(status, _license);

            return 0;
        });
    }
}

internal class LicenseStatusCommand(LicenseService license) : Command
{
    private readonly LicenseService _license = license;

    public override int Execute(CommandContext context)
    {
        var status = _license.GetStatus();

        // The same message is shown green or red depending on whether the license lets CALSAVO
        // run.
        AnsiConsole.MarkupLine(status.CanRun ? $"[green]{Markup.Escape(status.Message)}[/]" : $"[red]{Markup.Escape(status.Message)}[/]");

        LicenseOutput.Write(status, _license);

        // 1 when the license cannot run, so a script can test the exit code.
        return status.CanRun ? 0 : 1;
    }
}
