/*
 * Checks that recent workspaces and the theme chosen under one service provider are read back by a
 * second one built on the same settings folder, and that removing a recent workspace takes effect.
 */
using Avalonia.Headless.XUnit;
using CALSAVO.Gui.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CALSAVO.Gui.Tests;

[Collection("Environment")]
public class SettingsTests
{
    [AvaloniaFact]
    public void Recent_workspaces_and_the_theme_are_kept_across_a_restart()
    {
        using var env = new TempEnvironment();
        var workspace = Path.Combine(env.Root, "ws");

        bool dark;
        using (var first = Program.CreateServiceProvider())
        {
            var chooser = first.GetRequiredService<WorkspaceInitViewModel>();
            chooser.NewWorkspacePath = workspace;
            chooser.InitializeNewWorkspaceCommand.Execute(null);
            Assert.Null(chooser.DialogError);

            var window = first.GetRequiredService<MainWindowViewModel>();
            // dark is the opposite of the starting theme, so the check holds whichever theme the
            // app starts with.
            dark = !window.IsDarkTheme;
            window.ToggleThemeCommand.Execute(null);
        }

        using var second = Program.CreateServiceProvider();
        Assert.Equal(dark, second.GetRequiredService<MainWindowViewModel>().IsDarkTheme);
        var restarted = second.GetRequiredService<WorkspaceInitViewModel>();
        Assert.Equal(workspace, Assert.Single(restarted.RecentWorkspaces));

        restarted.RemoveRecentWorkspaceCommand.Execute(workspace);
        // A newly resolved view model reads the list again and finds the workspace gone.
        Assert.Empty(second.GetRequiredService<WorkspaceInitViewModel>().RecentWorkspaces);
    }
}
