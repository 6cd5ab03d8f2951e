using Avalonia.Styling;

namespace CALSAVO.Gui.Services;

/// <summary>The light or dark theme, kept across restarts.</summary>
public interface IThemeService
{
    ThemeVariant CurrentTheme { get; }
    event EventHandler<ThemeVariant>? ThemeChanged;
    void ToggleTheme();
}
