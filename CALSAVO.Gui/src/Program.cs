using Avalonia;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using CALSAVO.Core.Extensions;
using CALSAVO.Gui.Services;
using CALSAVO.Gui.ViewModels;
using CALSAVO.Gui.Views;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Logging;
using System;

namespace CALSAVO.Gui;

internal class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Debug()
            .CreateLogger();

        try
        {
            Log.Information("Starting up");
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Application start-up failed");
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();


    public static ServiceProvider CreateServiceProvider()
    {
        var services = new ServiceCollection();
        // Bridge Microsoft.Extensions.Logging onto the existing global
        // Serilog pipeline (configured in Main) so services that ask for
        // ILogger<T> resolve against the same Debug sink.
        services.AddSingleton<ILoggerFactory>(
            _ => new SerilogLoggerFactory(Log.Logger, dispose: false));
        services.AddSingleton(typeof(ILogger<>), typeof(Logger<>));
        // Keep the console lifetime's status messages out of the desktop GUI.
        services.Configure<ConsoleLifetimeOptions>(opts => opts.SuppressStatusMessages = true);
        services.AddCalsavoCore();
        services.AddSingleton<IMessenger>(WeakReferenceMessenger.Default);
        services.AddSingleton<IRecentWorkspacesService, RecentWorkspacesService>();
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<IWorkspaceService, WorkspaceService>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<MainWindowViewModel>()
                .AddSingleton<MainViewModel>()
                .AddTransient<WorkSpaceViewModel>()
                .AddTransient<WorkspaceInitViewModel>()
                .AddTransient<ServersViewModel>()
                .AddTransient<DatabaseListsViewModel>()
                .AddTransient<JobsViewModel>()
                .AddTransient<TargetsViewModel>()
                .AddTransient<PluginsViewModel>()
                .AddSingleton<RunJobViewModel>()
                .AddTransient<LicenseViewModel>()
                .AddTransient<HelpViewModel>()
                .AddTransient<AboutViewModel>();
        services.AddSingleton(provider => new MainWindow(provider.GetRequiredService<MainWindowViewModel>()))
                .AddSingleton<MainView>();
        return services.BuildServiceProvider();
    }
}
