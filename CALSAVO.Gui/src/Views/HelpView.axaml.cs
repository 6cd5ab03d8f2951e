/*
 * Routes link clicks in the help page's Markdown content to the view model, and scrolls back to
 * the top whenever new Markdown is shown.
 */
using Avalonia.Controls;
using CALSAVO.Gui.ViewModels;

namespace CALSAVO.Gui.Views;

public partial class HelpView : UserControl
{
    public HelpView()
    {
        // This must run first, because it assigns PageContent and PageScroller before the handlers
        // use them.
        InitializeComponent();
        // Clicks are dropped when DataContext is not a HelpViewModel.
        PageContent.LinkClicked += (_, url) =>
            (DataContext as HelpViewModel)?.OpenLink(url);

        // Reset scroll when the page changes
        PageContent.PropertyChanged += (_, e) =>
        {
            if (e.Property == CALSAVO.Gui.Controls.MarkdownView.MarkdownProperty)
                PageScroller.Offset = new Avalonia.Vector(0, 0);
        };
    }
}
