/*
 * Sets UTF-8 console output, builds the core services with logging, and runs TuiApp inside one
 * async scope that is disposed when the run ends. Exceptions other than cancellation are printed
 * in short form and give exit code 1.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using CALSAVO.Core.Extensions;
using Spectre.Console;

namespace CALSAVO.Tui;

/// <summary>Sets up the services and runs the terminal application.</summary>
public static class TuiProgram
{
    /// <summary>Runs the application and returns its exit code.</summary>
    public static async Task<int> RunAsync(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;

        await using var services = new ServiceCollection()
            .AddCalsavoCore()
            .AddLogging()
            .BuildServiceProvider();

        await using var scope = services.CreateAsyncScope();
        try
        {
            // TuiApp's constructor dependencies are resolved from the scope.
            return await ActivatorUtilities.CreateInstance<TuiApp>(scope.ServiceProvider).RunAsync(args);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AnsiConsole.WriteException(ex, ExceptionFormats.ShortenEverything);
            return 1;
        }
    }
}
