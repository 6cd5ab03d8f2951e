/*
 * Gives view models a shared pair of error and status messages that never both hold text. Setting
 * either one to a non-empty value clears the other, and TryRun turns any exception from an action
 * into ErrorMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CALSAVO.Gui.ViewModels;

/// <summary>
/// Base view model with inline status messaging.
/// No modal exception dialogs.
/// </summary>
public partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _statusMessage;

    [RelayCommand]
    private void DismissMessages()
    {
        ErrorMessage = null;
        StatusMessage = null;
    }

    /// <summary>
    /// Returns false instead of rethrowing. The exception text lands in ErrorMessage, whose change
    /// hook also clears any status text.
    /// </summary>
    protected bool TryRun(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return false;
        }
    }

    partial void OnErrorMessageChanged(string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            StatusMessage = null;
        }
    }

    partial void OnStatusMessageChanged(string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            ErrorMessage = null;
        }
    }
}
