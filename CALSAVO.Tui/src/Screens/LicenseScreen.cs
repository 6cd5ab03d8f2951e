/*
 * Shows the license state from LicenseService and offers the license actions. Each pass of the
 * loop reads the status again, so the result of an activation, refresh or deactivation is visible
 * on the next pass. A licensed installation can check with the server, deactivate or enter another
 * key; an unlicensed one can enter a key or buy one. The network calls run inside Views.BusyAsync.
 * A LicenseException or HttpRequestException from any action is flashed as an error and the screen
 * stays open. Link renders an address as a clickable line for terminals that cannot open a
 * browser.
 */
using CALSAVO.Licensing;
using CALSAVO.Tui.Framework;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CALSAVO.Tui.Screens;

/// <summary>License information and activation.</summary>
internal sealed class LicenseScreen
{
    private readonly LicenseService _license;

    public LicenseScreen(LicenseService license) => _license = license;

    public async Task RunAsync()
    {
        while (true)
        {
            LicenseStatus status = _license.GetStatus();
            IRenderable body = new Rows(
                new Markup(status.CanRun
                    ? $"[green]✓ {Ui.Escape(status.Message)}[/]" : $"[red]✗ {Ui.Escape(status.Message)}[/]"),
                Text.Empty,
                Views.Details(
                    ("State", status.State.ToString()),
                    ("Licensed to", status.User),
                    ("Edition", status.Edition),
                    ("Updates until", status.UpdatesUntil?.ToString("yyyy-MM-dd")),
                    ("Yearly check due", status.TokenExpires?.LocalDateTime.ToString("yyyy-MM-dd")),
                    ("Evaluation days left", status.EvaluationDaysLeft?.ToString()),
                    ("Computer id", _license.MachineId),
                    ("License file", _license.StatePath),
                    ("License server", _license.ServerUrl)));

            List<(string, string)> actions = [];
            if (status.IsLicensed)
            {
                actions.Add(("Check with the license server now", "refresh"));
                actions.Add(("Deactivate on this computer", "deactivate"));
                actions.Add(("Enter another license key", "activate"));
            }
            else
            {
                actions.Add(("Enter a license key", "activate"));
                actions.Add(("Buy a license", "buy"));
            }

            // The try covers both the menu and the chosen action, so a failure shows a message and
            // the loop draws the screen again.
            try
            {
                string? choice = Views.Menu("License", body, actions);
                if (choice is null)
                {
                    return;
                }

                switch (choice)
                {
                    case "activate":
                        TextField key = new("License key", null)
                        {
                            Required = true,
                            Hint = "From the mail you got with your license",
                        };
                        // Cancelling the key form returns to the menu without contacting the
                        // server.
                        if (!new Form("License › Activate", [key]) { SaveLabel = "Activate" }.Edit())
                        {
                            break;
                        }
                        LicenseStatus activated = await Views.BusyAsync("Activating...", () => _license.ActivateAsync(key.Value));
                        // The message from the returned status is flashed as a success only when
                        // that status allows running.
                        Ui.Flash(activated.Message, activated.CanRun);
                        break;

                    case "refresh":
                        LicenseStatus refreshed = await Views.BusyAsync("Checking with the license server...", () => _license.RefreshAsync());
                        Ui.Flash(refreshed.Message, refreshed.CanRun);
                        break;

                    case "deactivate":
                        if (!Views.Confirm("Deactivate the license on this computer?",
                                detail: "You can activate it again, here or on another computer.", defaultYes: false))
                        {
                            break;
                        }
                        await Views.BusyAsync("Deactivating...", async () => { await _license.DeactivateAsync(); return true; });
                        // Reached only when DeactivateAsync completes without throwing; otherwise
                        // one of the catch blocks shows the error.
                        Ui.Flash("License deactivated on this computer", true);
                        break;

                    case "buy":
                        // Without a desktop the address cannot be opened, so it is shown as a link
                        // the user can click or copy.
                        if (Shell.HasDesktop)
                        {
                            Shell.Open(_license.PurchaseUrl);
                        }
                        else
                        {
                            Views.Message("License › Buy", Link("Buy a license in your browser at", _license.PurchaseUrl));
                        }
                        break;
                }
            }
            catch (LicenseException ex)
            {
                Ui.Flash(ex.Message, false);
            }
            catch (HttpRequestException ex)
            {
                Ui.Flash("The license server could not be reached: " + ex.Message, false);
            }
        }
    }

    /// <summary>Renders a clickable link that opens in the user's browser.</summary>
    public static IRenderable Link(string text, string url) => new Rows(
        new Markup(Ui.Escape(text)),
        Text.Empty,
        new Markup($"  [bold deepskyblue1 link={url}]{Ui.Escape(url)}[/]"));
}
