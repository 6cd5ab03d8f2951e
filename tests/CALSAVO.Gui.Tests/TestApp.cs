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
    public string Root { get; } = Directory.CreateTempSubdirectory("calsavo-gui-").FullName;

    public TempEnvironment()
    {
        Environment.SetEnvironmentVariable("CALSAVO_LICENSE_FILE", Path.Combine(Root, "license.json"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("CALSAVO_LICENSE_FILE", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Directory.Delete(Root, true);
    }
}
