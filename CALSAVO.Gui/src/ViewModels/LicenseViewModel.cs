/*
 * Shows the licensing status and runs the activate, refresh and deactivate requests for the
 * license page. Status is read from LicenseService when the view model is built and again on each
 * navigation, then mapped into display properties by ShowStatus. The three server commands go
 * through RunAsync, which marks the view model busy and shows progress text. When the request
 * ends, whether it succeeded or failed, RunAsync re-reads the status and sends
 * LicenseChangedMessage so other listeners can update. Buy opens the purchase address through the
 * dialog service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CALSAVO.Gui.Messages;
using CALSAVO.Gui.Services;
using CALSAVO.Licensing;

namespace CALSAVO.Gui.ViewModels;

/// <summary>Activate the license, refresh it, deactivate it, and buy one.</summary>
public partial class LicenseViewModel : ViewModelBase, INavigationAware
{
    private readonly LicenseService _license;
    private readonly IDialogService _dialogService;
    private readonly IMessenger _messenger;

    /// <summary>
    /// Each change of IsBusy re-raises CanEdit and re-queries the three server commands, so they
    /// are disabled while a request runs.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEdit)), NotifyCanExecuteChangedFor(nameof(ActivateCommand), nameof(RefreshNowCommand), nameof(DeactivateCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _licenseKey = string.Empty;

    [ObservableProperty]
    private string _stateTitle = string.Empty;

    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    private bool _isOk;

    [ObservableProperty]
    private bool _isWarning;

    [ObservableProperty]
    private bool _isProblem;

    [ObservableProperty]
    private bool _hasLicense;

    [ObservableProperty]
    private string _user = string.Empty;

    [ObservableProperty]
    private string _updatesUntil = string.Empty;

    [ObservableProperty]
    private string _yearlyCheck = string.Empty;

    /// <summary>False while a request is running.</summary>
    public bool CanEdit => !IsBusy;
    /// <summary>The ID of this computer, for support cases.</summary>
    public string MachineId => _license.MachineId;
    /// <summary>Where the licensing state is stored on this computer.</summary>
    public string StatePath => _license.StatePath;
    /// <summary>The licensing server being used.</summary>
    public string ServerUrl => _license.ServerUrl;
    /// <summary>True when licensing is actually being enforced.</summary>
    public bool IsEnforced => _license.IsEnforced;

    public LicenseViewModel(LicenseService license, IDialogService dialogService, IMessenger messenger)
    {
        _license = license;
        _dialogService = dialogService;
        _messenger = messenger;
        // Filling the display here means the page has content before any navigation happens.
        ShowStatus(_license.GetStatus());
    }

    public void OnNavigatedTo(object? parameter)
    {
        // Re-reading on each visit shows the current state instead of what was read at
        // construction.
        ShowStatus(_license.GetStatus());
    }

    private void ShowStatus(LicenseStatus status)
    {
        // Any state not listed falls back to its enum name. For example, Evaluation with 5 days
        // left gives "Evaluation, 5 day(s) left".
        StateTitle = status.State switch
        {
            LicenseStateKind.DevelopmentBuild => "Development build",
            LicenseStateKind.Evaluation => $"Evaluation, {status.EvaluationDaysLeft} day(s) left",
            LicenseStateKind.EvaluationExpired => "Evaluation ended",
            LicenseStateKind.Licensed => "Licensed",
            LicenseStateKind.GracePeriod => "License check overdue",
            LicenseStateKind.Expired => "License check expired",
            LicenseStateKind.UpdatesEnded => "Updates ended",
            _ => status.State.ToString()
        };
        Message = status.Message;
        IsOk = status.State is LicenseStateKind.DevelopmentBuild or LicenseStateKind.Licensed;
        IsWarning = status.State is LicenseStateKind.Evaluation or LicenseStateKind.GracePeriod;
        // IsProblem follows CanRun rather than State, so it is not exclusive with IsOk or
        // IsWarning.
        IsProblem = !status.CanRun;
        HasLicense = status.User != null;
        User = status.User ?? string.Empty;
        UpdatesUntil = status.UpdatesUntil?.ToString("yyyy-MM-dd") ?? string.Empty;
        // TokenExpires is converted to local time before formatting. A null date on either line
        // gives an empty string.
        YearlyCheck = status.TokenExpires?.LocalDateTime.ToString("yyyy-MM-dd") ?? string.Empty;
    }

    private async Task RunAsync(string busyMessage, Func<Task<string>> action)
    {
        IsBusy = true;
        // Clearing the previous error here keeps an old failure from showing beside a new request.
        ErrorMessage = null;
        StatusMessage = busyMessage;
        try
        {
            // If the action throws LicenseException, StatusMessage keeps the busy text and the
            // exception message goes to ErrorMessage.
            StatusMessage = await action();
        }
        catch (LicenseException ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // This also runs on failure, so the display and listeners always see the latest
            // status. Exceptions other than LicenseException still propagate after this block.
            IsBusy = false;
            ShowStatus(_license.GetStatus());
            _messenger.Send(new LicenseChangedMessage());
        }
    }

    /// <summary>
    /// Server commands are available only when licensing is enforced and no request is running.
    /// </summary>
    private bool CanActivate() => !IsBusy && _license.IsEnforced;

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private Task ActivateAsync() => RunAsync("Activating...", async () =>
    {
        var status = await _license.ActivateAsync(LicenseKey);
        // The key is cleared only after activation returns. If ActivateAsync throws, the entered
        // key stays so it can be corrected.
        LicenseKey = string.Empty;
        return "Activated. " + status.Message;
    });

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private Task RefreshNowAsync() => RunAsync("Checking with the license server...", async () =>
    {
        var status = await _license.RefreshAsync();
        return "License checked. " + status.Message;
    });

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private Task DeactivateAsync() => RunAsync("Deactivating...", async () =>
    {
        await _license.DeactivateAsync();
        return "This computer was deactivated. The activation can be used on another computer.";
    });

    /// <summary>
    /// Buy has no CanExecute, so it stays available while busy or when licensing is not enforced.
    /// </summary>
    [RelayCommand]
    private void Buy() => _dialogService.Open(_license.PurchaseUrl);
}
