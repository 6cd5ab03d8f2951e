/*
 * Avalonia view that runs the bound view model's edit-list command when its grid is double-tapped
 * and the command allows it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CALSAVO.Gui.ViewModels;

namespace CALSAVO.Gui.Views;

public partial class ListsView : UserControl
{
    public ListsView()
    {
        InitializeComponent();
    }

    private void OnGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Double-taps do nothing unless DataContext is a DatabaseListsViewModel and the command
        // reports it can execute.
        if (DataContext is DatabaseListsViewModel vm && vm.EditDatabaseListCommand.CanExecute(null))
            vm.EditDatabaseListCommand.Execute(null);
    }
}
