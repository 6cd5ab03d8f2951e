/*
 * Boots the Avalonia application: builds the service container, publishes it through Ioc.Default,
 * applies the theme, starts a background licence refresh, and then installs the main window or
 * main view depending on the lifetime. Every later lookup goes through Ioc.Default, so the
 * container must be configured before anything else resolves. The licence task reports back
 * through the messenger on the UI thread. Any workspace path given on the command line is opened
 * before the main window is resolved.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using CALSAVO.Gui.Messages;
using CALSAVO.Gui.Services;
using CALSAVO.Gui.Views;
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CALSAVO.Gui;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // 1. Register Services
        var services = Program.CreateServiceProvider();
        // This must come before every GetRequiredService call below, and the toolkit's Ioc.Default
        // accepts only one configuration.
        Ioc.Default.ConfigureServices(services);

        // 2. Resolve Theme Service
        var themeService = Ioc.Default.GetRequiredService<IThemeService>();

        // 3. Apply Saved/System Theme Immediately
        RequestedThemeVariant = themeService.CurrentTheme;

        // Refresh the licence in the background; failures are logged.
        RefreshLicenseInBackground();

        // 4. Setup Main Window
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            OpenWorkspaceFromArguments(desktop.Args);
            desktop.MainWindow = Ioc.Default.GetRequiredService<MainWindow>();
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
        {
            singleViewPlatform.MainView = Ioc.Default.GetRequiredService<MainView>();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void RefreshLicenseInBackground()
    {
        var license = Ioc.Default.GetRequiredService<CALSAVO.Licensing.LicenseService>();
        var messenger = Ioc.Default.GetRequiredService<IMessenger>();
        // The task is discarded rather than awaited, so the try/catch inside it is what keeps
        // refresh errors from going unobserved.
        _ = Task.Run(async () =>
        {
            try { await license.RefreshIfDueAsync(); }
            catch (Exception ex) { Log.Warning(ex, "Background license check failed"); }
            // The message is sent whether the refresh succeeded or threw. It is posted so that
            // receivers run on the UI thread instead of the thread-pool thread.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => messenger.Send(new LicenseChangedMessage()));
        });
    }

    private void OnAboutMenuClick(object sender, EventArgs e)
    {
        // This sends a global message saying "Switch the main content to About"
        var messenger = Ioc.Default.GetRequiredService<IMessenger>();
        messenger.Send(new NavigateMessage(typeof(CALSAVO.Gui.ViewModels.AboutViewModel)));
    }

    private static void OpenWorkspaceFromArguments(string[]? args)
    {
        // The first argument that does not start with '-' is taken as the path. For example,
        // {"--debug", "work.ws"} yields "work.ws". Null args, or args that are all flags, give
        // null and the method returns.
        var path = args?.FirstOrDefault(a => !a.StartsWith('-'));
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            Ioc.Default.GetRequiredService<IWorkspaceService>().Open(path);
        }
        catch (Exception ex)
        {
            // A failed open is only logged, and start-up continues to the main window.
            Log.Warning(ex, "Could not open workspace {Path} from command line", path);
        }
    }
}
