/*
 * Builds the main user control and binds it to a MainViewModel, either passed in or taken from the
 * default service container.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CALSAVO.Gui.ViewModels;

namespace CALSAVO.Gui.Views;

public partial class MainView : UserControl
{
    public MainView(MainViewModel mainViewModel)
    {
        InitializeComponent();
        DataContext = mainViewModel;
    }

    /// <summary>
    /// GetRequiredService throws if no MainViewModel is registered with Ioc.Default before this
    /// constructor runs.
    /// </summary>
    public MainView() : this(Ioc.Default.GetRequiredService<MainViewModel>())
    {
    }
}
