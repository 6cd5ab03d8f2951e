using Avalonia.Controls;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Input;
using CALSAVO.Core.Models;
using CALSAVO.Gui.ViewModels;

namespace CALSAVO.Gui.Views;

public partial class TargetsView : UserControl
{
    void OnGridDoubleTapped(object? sender, TappedEventArgs _)
    {
        if (DataContext is TargetsViewModel { EditCommand: IRelayCommand edit, SelectedItem: TargetItem })
            edit.Execute(null);
    }
}
