/*
 * Drives the screen shown before a workspace is open: two inline forms, shown one at a time, for
 * creating or opening a workspace by path, plus a list of recent workspaces. Form actions go
 * through RunInDialog, which reports failures in DialogError and closes the forms only on success.
 * Actions on the recent list report failures in the inherited ErrorMessage. The recent list is
 * read from the recent-workspaces service at construction and read again after any entry is
 * removed.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CALSAVO.Gui.Services;

namespace CALSAVO.Gui.ViewModels;

/// <summary>
/// Workspace entry points before a workspace is opened: init new, open existing, open recent.
/// All actions present an inline form or dialog — never a modal alert.
/// </summary>
public partial class WorkspaceInitViewModel : ViewModelBase
{
    private readonly IWorkspaceService _workspaceService;
    private readonly IRecentWorkspacesService _recentWorkspacesService;
    private readonly IDialogService _dialogService;

    [ObservableProperty]
    private ObservableCollection<string> _recentWorkspaces = [];

    [ObservableProperty]
    private bool _hasRecentWorkspaces;

    [ObservableProperty]
    private string _newWorkspacePath = string.Empty;

    [ObservableProperty]
    private string _openWorkspacePath = string.Empty;

    [ObservableProperty]
    private bool _isInitNewVisible;

    [ObservableProperty]
    private bool _isOpenExistingVisible;

    [ObservableProperty]
    private string? _dialogError;

    public string ExamplePath => WorkspaceService.ExamplePath;

    public WorkspaceInitViewModel(
        IWorkspaceService workspaceService,
        IRecentWorkspacesService recentWorkspacesService,
        IDialogService dialogService)
    {
        _workspaceService = workspaceService;
        _recentWorkspacesService = recentWorkspacesService;
        _dialogService = dialogService;
        LoadRecentWorkspaces();
    }

    private void LoadRecentWorkspaces()
    {
        // Replaces the whole collection rather than editing it, so HasRecentWorkspaces is
        // recomputed here to stay in step with the new count.
        RecentWorkspaces = new ObservableCollection<string>(_recentWorkspacesService.GetRecentWorkspaces());
        HasRecentWorkspaces = RecentWorkspaces.Count > 0;
    }

    [RelayCommand]
    private void ShowInitNew()
    {
        // Clears any error left from an earlier form attempt before showing this form, and hides
        // the other form so only one is visible.
        DialogError = null;
        IsInitNewVisible = true;
        IsOpenExistingVisible = false;
    }

    [RelayCommand]
    private void ShowOpenExisting()
    {
        DialogError = null;
        IsOpenExistingVisible = true;
        IsInitNewVisible = false;
    }

    [RelayCommand]
    private void CancelDialog()
    {
        DialogError = null;
        IsInitNewVisible = false;
        IsOpenExistingVisible = false;
    }

    [RelayCommand]
    private async Task BrowseNewWorkspaceAsync()
    {
        var folder = await _dialogService.PickFolderAsync("Select empty folder for new workspace", null);
        // A null result leaves the previously entered path unchanged.
        if (folder is not null)
        {
            NewWorkspacePath = folder;
        }
    }

    [RelayCommand]
    private async Task BrowseOpenWorkspaceAsync()
    {
        var folder = await _dialogService.PickFolderAsync("Select CALSAVO workspace folder", null);
        if (folder is not null)
        {
            OpenWorkspacePath = folder;
        }
    }

    [RelayCommand]
    private void InitializeNewWorkspace()
    {
        // The path is not checked here. It is passed as entered, and any exception from the
        // service appears as DialogError.
        RunInDialog(() => _workspaceService.Create(NewWorkspacePath));
    }

    [RelayCommand]
    private void OpenExistingWorkspace()
    {
        RunInDialog(() => _workspaceService.Open(OpenWorkspacePath));
    }

    [RelayCommand]
    private void OpenRecentWorkspace(string? path)
    {
        // Blank or missing command parameters are ignored rather than sent to the service.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            _workspaceService.Open(path);
        }
        catch (Exception ex)
        {
            // A recent entry that fails to open is removed and the list reloaded, so the same path
            // is not offered again. The error goes to ErrorMessage rather than DialogError.
            ErrorMessage = $"{ex.Message} ({path}). It was removed from recent workspaces.";
            _recentWorkspacesService.RemoveRecentWorkspace(path);
            LoadRecentWorkspaces();
        }
    }

    [RelayCommand]
    private void RemoveRecentWorkspace(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        _recentWorkspacesService.RemoveRecentWorkspace(path);
        LoadRecentWorkspaces();
    }

    private void RunInDialog(Action action)
    {
        // Clearing the old error first means a successful retry does not leave the previous
        // failure on screen.
        DialogError = null;
        try
        {
            action();
            // The forms are hidden only after the action returns without throwing, so a failed
            // attempt leaves the form open with its input kept for correction.
            IsInitNewVisible = false;
            IsOpenExistingVisible = false;
        }
        catch (Exception ex)
        {
            DialogError = ex.Message;
        }
    }
}
