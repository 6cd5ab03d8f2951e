/*
 * Keeps the window's theme toggle in step with IThemeService. IsDarkTheme, the icon and the
 * tooltip follow the service's current theme at construction and then its ThemeChanged event.
 */
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CALSAVO.Gui.Services;

namespace CALSAVO.Gui.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
	private readonly IThemeService _themeService;

	[ObservableProperty]
	private bool _isDarkTheme;

	[ObservableProperty]
	private string _themeIcon = "??";

	[ObservableProperty]
	private string _themeTooltip = "Switch to Light Theme";

	public MainWindowViewModel(IThemeService themeService)
	{
		_themeService = themeService;

		// Initialize from current theme
		_isDarkTheme = _themeService.CurrentTheme == ThemeVariant.Dark;
		UpdateThemeIcon();

		// Subscribe to theme changes from elsewhere
		_themeService.ThemeChanged += (s, theme) =>
		{
			IsDarkTheme = theme == ThemeVariant.Dark;
			UpdateThemeIcon();
		};
	}

	[RelayCommand]
	private void ToggleTheme()
	{
		// IsDarkTheme is not set here; it changes only when the service raises ThemeChanged.
		_themeService.ToggleTheme();
	}

	private void UpdateThemeIcon()
	{		
		// The tooltip names the theme that the toggle would switch to.
		if (IsDarkTheme)
		{
			ThemeIcon = "🌙";
			ThemeTooltip = "Switch to Light Theme";
		}
		else
		{
			ThemeIcon = "☀";
			ThemeTooltip = "Switch to Dark Theme";
		}
	}
}
