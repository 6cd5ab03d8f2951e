using Avalonia;
using Avalonia.Styling;
using CALSAVO.Core.Workspaces;
using Microsoft.Extensions.Logging;

namespace CALSAVO.Gui.Services;

/// <summary>Applies the theme and keeps the choice in the settings folder (theme.txt: Light or Dark).</summary>
public class ThemeService(ILogger<ThemeService> logger) : IThemeService
{
    private static string FilePath => Path.Combine(Workspace.SettingsDirectory, "theme.txt");

    public ThemeVariant CurrentTheme { get; private set; } = Load();

    public event EventHandler<ThemeVariant>? ThemeChanged;

    public void ToggleTheme()
    {
        CurrentTheme = CurrentTheme == ThemeVariant.Dark ? ThemeVariant.Light : ThemeVariant.Dark;
        if (Application.Current is { } app)
            app.RequestedThemeVariant = CurrentTheme;
        try
        {
            Directory.CreateDirectory(Workspace.SettingsDirectory);
            File.WriteAllText(FilePath, CurrentTheme.ToString());
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not save the theme to {Path}", FilePath);
        }
        ThemeChanged?.Invoke(this, CurrentTheme);
    }

    private static ThemeVariant Load()
    {
        var saved = File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : null;
        if (saved == nameof(ThemeVariant.Dark))
            return ThemeVariant.Dark;
        if (saved == nameof(ThemeVariant.Light))
            return ThemeVariant.Light;
        return Application.Current?.ActualThemeVariant == ThemeVariant.Dark ? ThemeVariant.Dark : ThemeVariant.Light;
    }
}
