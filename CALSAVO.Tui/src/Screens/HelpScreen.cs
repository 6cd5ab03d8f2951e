using CALSAVO.Core.Documentation;
using CALSAVO.Tui.Framework;
using Spectre.Console;

namespace CALSAVO.Tui.Screens;

/// <summary>
/// Help: the documentation pages on the website, opened in the browser or shown as an address.
/// </summary>
internal sealed class HelpScreen
{
    /// <summary>The state of the topic list, held across redraws.</summary>
    private readonly ListState _state = new();

    /// <summary>Runs the screen until the user goes back.</summary>
    public void Run()
    {
        while (true)
        {
            var (key, topic) = Views.List("Help",
                _state,
                ["Page", "Covers"],
                DocumentationLinks.Topics,
                t => ["[bold]" + Ui.Escape(t.Title) + "[/]", "[grey]" + Ui.Escape(t.Covers) + "[/]"],
                [],
                new Markup("The documentation is on the website. Enter shows the address of a page"
                    + (Shell.HasDesktop ? " and opens it in your browser." : ".")));
            if (key is "back")
            {
                return;
            }

            if (topic is null)
            {
                continue;
            }

            if (Shell.HasDesktop)
            {
                Shell.Open(topic.Url);
            }
            else
            {
                Views.Message("Help › " + topic.Title,
                    LicenseScreen.Link(topic.Covers + ". Open this address in a browser:", topic.Url));
            }
        }
    }
}
