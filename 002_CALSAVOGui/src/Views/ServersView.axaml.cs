using Avalonia.Controls;
using Avalonia.Input;
using CALSAVO.Gui.ViewModels;

namespace CALSAVO.Gui.Views;

public partial class ServersView : UserControl
{
    public ServersView()
    {
        InitializeComponent();
    }

    private void OnGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is ServersViewModel vm && vm.EditServerCommand.CanExecute(null))
        {
            vm.EditServerCommand.Execute(null);
        }
    }

    private void OnDiscoveredServerDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is ServersViewModel vm && vm.UseDiscoveredServerCommand.CanExecute(null))
        {
            vm.UseDiscoveredServerCommand.Execute(null);
        }
    }
}
