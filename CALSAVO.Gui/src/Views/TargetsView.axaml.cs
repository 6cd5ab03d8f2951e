/*
 * Code-behind for this view that loads its markup and, on a double tap, runs the view model's edit
 * command if it can run.
 */
using Avalonia.Controls;
using Avalonia.Input;
using CALSAVO.Gui.ViewModels;
using System.Runtime.CompilerServices;

namespace CALSAVO.Gui.Views;

public partial class TargetsView : UserControl
{
    public TargetsView()
    {
        InitializeComponent();
    }

    private void OnGridDoubleTapped(object sender, TappedEventArgs e)
    {
        // The tap does nothing unless DataContext is a TargetsViewModel and CanExecute allows it,
        // with null passed as the command parameter.
        if (DataContext is TargetsViewModel viewModel && 
            viewModel.EditTargetCommand.CanExecute(null))
        {
            viewModel.EditTargetCommand.Execute(null);
        }
    }
}
