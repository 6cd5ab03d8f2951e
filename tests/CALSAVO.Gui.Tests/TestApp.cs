using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(CALSAVO.Gui.Tests.TestApp))]

namespace CALSAVO.Gui.Tests;

/// <summary>The headless application the view models run under: a UI thread, no window.</summary>
public class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection;

/// <summary>A temp folder with its own license file (evaluation) and settings folder.</summary>
public sealed class TempEnvironment : IDisposable
{
    private readonly EnvironmentVariables _environment = new();

    public string Root { get; } = Directory.CreateTempSubdirectory("calsavo-gui-").FullName;

    public TempEnvironment()
    {
        _environment.Set("CALSAVO_LICENSE_FILE", Path.Combine(Root, "license.json"));
        _environment.Set("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
    }

    public void Dispose()
    {
        _environment.Dispose();
        Directory.Delete(Root, true);
    }
}
