/*
 * Code-behind that turns a double tap on the grid into the view model's edit-job command.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CALSAVO.Gui.ViewModels;

namespace CALSAVO.Gui.Views;

public partial class JobsView : UserControl
{
    public JobsView()
    {
        InitializeComponent();
    }

    private void OnGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Does nothing unless the data context is a JobsViewModel and the command accepts a null
        // parameter.
        if (DataContext is JobsViewModel vm && vm.EditJobCommand.CanExecute(null))
            vm.EditJobCommand.Execute(null);
    }
}
