/*
 * Backs the jobs screen, which lists the configured jobs and lets the user add, edit, delete,
 * start a job or open its query file. Jobs come from the session configuration, sorted by name,
 * and are reloaded after each save or delete so that the list and its selection match what is
 * stored. Add and Edit fill one shared set of editor fields and option lists and then open a
 * single dialog. SaveJob checks those fields and writes the job, and it uses _originalName to tell
 * an add from an edit or a rename. Deleting goes through a confirm dialog, and running a job is
 * handed off by sending a navigation message that carries the job name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Scheduling;
using CALSAVO.Core.Services;
using CALSAVO.Gui.Messages;
using CALSAVO.Gui.Models;
using CALSAVO.Gui.Services;

namespace CALSAVO.Gui.ViewModels;

public partial class JobsViewModel : ViewModelBase, INavigationAware
{
    /// <summary>
    /// Folder under the workspace where the query file picker starts, if that folder exists.
    /// </summary>
    private const string QUERIES_DIRECTORY_NAME = "queries";

    private readonly CalsavoSession _calsavoSession;
    private readonly JobRunner _jobRunner;
    private readonly IDialogService _dialogService;
    private readonly IMessenger _messenger;
    /// <summary>
    /// Name of the job when the editor opened, or null while adding. SaveJob uses it to leave the
    /// job itself out of the duplicate check and to delete the old entry on a rename.
    /// </summary>
    private string? _originalName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private Job? _selectedJob;

    [ObservableProperty]
    private bool _isEmpty;

    [ObservableProperty]
    private bool _isAddEditDialogOpen;

    [ObservableProperty]
    private string? _editorError;

    [ObservableProperty]
    private bool _isDeleteDialogOpen;

    public bool HasSelection => SelectedJob != null;

    /// <summary>
    /// Validate returns an error message or null, so null means the expression is accepted.
    /// </summary>
    public bool IsScheduleValid => JobSchedule.Validate(Schedule) == null;

    public string ScheduleHint
    {
        get
        {
            // Shows help text when the field is blank, the validation error when the expression is
            // invalid, and otherwise the next firing time.
            if (string.IsNullOrWhiteSpace(Schedule))
            {
                return "Optional. CALSAVO.Agent runs scheduled jobs automatically: cron \"" +
                       "minute hour day month weekday\", e.g. \"0 6 * * 1-5\" (06:00 on workdays), \"*/30 * * * *\" or " +
                       "@hourly, @daily";
            }

            string? error = JobSchedule.Validate(Schedule);
            if (error != null)
            {
                return error;
            }
            // Searches from the current moment, so the hint shows the next firing after now in
            // local time. A null result is reported as a schedule that never fires.
            DateTimeOffset? next = JobSchedule.GetNextOccurrence(Schedule, DateTimeOffset.Now, null);
            return next == null
                ? "Schedule never fires"
                : $"Next run: {next.Value.LocalDateTime:ddd yyyy-MM-dd HH:mm} (agent machine time zone)";
        }
    }

    [ObservableProperty]
    private ObservableCollection<Job> _jobs = new();

    [ObservableProperty]
    private string _dialogTitle = "Add Job";

    [ObservableProperty]
    private string _jobName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QueryFileHint))]
    private string _queryFilePath = string.Empty;

    [ObservableProperty]
    private string _outputName = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    /// <summary>
    /// Each edit refreshes the hint and the validity flag, and OnScheduleChanged also clears
    /// EditorError.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleHint))]
    [NotifyPropertyChangedFor(nameof(IsScheduleValid))]
    private string _schedule = string.Empty;

    [ObservableProperty]
    private ObservableCollection<SelectableItem> _databaseListOptions = new();

    [ObservableProperty]
    private ObservableCollection<SelectableItem> _targetOptions = new();

    [ObservableProperty]
    private ObservableCollection<SelectableItem> _outputOptions = new();

    public JobsViewModel(
        CalsavoSession calsavoSession,
        JobRunner jobRunner,
        IDialogService dialogService,
        IMessenger messenger)
    {
        _calsavoSession = calsavoSession;
        _jobRunner = jobRunner;
        _dialogService = dialogService;
        _messenger = messenger;

        // Loads in the constructor so the list is filled before the view first shows.
        LoadJobs();
    }

    public void OnNavigatedTo(object? parameter)
    {
        // Only the "add" parameter does anything here; it opens the Add editor directly. Any other
        // parameter is ignored.
        if (Equals(parameter, "add"))
        {
            AddJob();
        }
    }

    private string WorkspacePath => _calsavoSession.Context.WorkingDirectory;

    /// <summary>
    /// Returns the resolved path of an existing file, or null when none is found.
    /// </summary>
    private string? FindQueryFile(string path) => CALSAVO.Core.Workspaces.Workspace.FindQueryFile(WorkspacePath, path);

    public string QueryFileHint
    {
        get
        {
            if (string.IsNullOrWhiteSpace(QueryFilePath))
            {
                return "Path to .sql file, absolute or relative to workspace or its queries folder";
            }

            string? found = FindQueryFile(QueryFilePath.Trim());
            return found == null ? "Warning: file does not exist yet, the job will fail until it is created" : "Found: " + found;
        }
    }

    private void LoadJobs()
    {
        // Jobs is replaced with a new collection below, so the selection is restored by name; the
        // match is case-sensitive. If the job is gone, SelectedJob ends up null.
        string? selectedName = SelectedJob?.Name;

        // If loading fails, the previous Jobs collection stays, and IsEmpty and the selection are
        // computed from it.
        TryRun(() =>
        {
            Jobs = new ObservableCollection<Job>(
                _calsavoSession.Configuration
                    .GetAllJobs()
                    .OrderBy(j => j.Name, StringComparer.OrdinalIgnoreCase));
        });

        IsEmpty = Jobs.Count == 0;
        SelectedJob = Jobs.FirstOrDefault(j => j.Name == selectedName);
    }

    private void LoadOptions(
        ICollection<string>? selectedLists,
        ICollection<string>? selectedOutputs,
        ICollection<string>? selectedTargets)
    {
        selectedLists ??= Array.Empty<string>();
        selectedOutputs ??= Array.Empty<string>();
        // A new job starts with "output" preselected. If no target has that name, it still
        // appears, selected and marked "does not exist".
        selectedTargets ??= new[] { "output" };

        // Existing database lists; keep selections that refer to lists which no longer exist
        List<string> listNames = _calsavoSession.Configuration
            .GetAllDatabaseLists()
            .Select(l => l.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // List names are matched case-sensitively, while outputs and targets below ignore case.
        List<SelectableItem> lists = listNames
            .Select(n => new SelectableItem(n, selectedLists.Contains(n), null))
            .ToList();
        // Stale selections are kept so saving doesn't drop them silently. Example: the job has
        // lists A and Old, and the config has A and B; the options become A selected, B not
        // selected, and Old selected with "does not exist".
        lists.AddRange(selectedLists
            .Where(n => !listNames.Contains(n))
            .Select(n => new SelectableItem(n, true, "does not exist")));
        DatabaseListOptions = new ObservableCollection<SelectableItem>(lists);

        // Supported output formats; keep selections for formats that are no longer supported
        List<string> outputNames = _jobRunner.AvailableOutputNames.ToList();
        List<SelectableItem> outputs = outputNames
            .Select(n => new SelectableItem(
                n,
                selectedOutputs.Any(s => string.Equals(s, n, StringComparison.OrdinalIgnoreCase)),
                null))
            .ToList();
        outputs.AddRange(selectedOutputs
            .Where(s => !outputNames.Any(n => string.Equals(s, n, StringComparison.OrdinalIgnoreCase)))
            .Select(s => new SelectableItem(s, true, "not supported")));
        OutputOptions = new ObservableCollection<SelectableItem>(outputs);

        // Targets; keep selections that refer to targets which no longer exist
        List<string> targetNames = _calsavoSession.Configuration
            .GetAllTargets()
            .Select(t => t.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        List<SelectableItem> targets = targetNames
            .Select(n => new SelectableItem(n, selectedTargets.Contains(n, StringComparer.OrdinalIgnoreCase), null))
            .ToList();
        targets.AddRange(selectedTargets
            .Where(n => !targetNames.Contains(n, StringComparer.OrdinalIgnoreCase))
            .Select(n => new SelectableItem(n, true, "does not exist")));
        TargetOptions = new ObservableCollection<SelectableItem>(targets);
    }

    [RelayCommand]
    private void AddJob()
    {
        try
        {
            LoadOptions(null, null, null);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return;
        }

        // SaveJob needs at least one selected list. With no stored selections, an empty option
        // list means the configuration has no lists, so the editor would be unusable.
        if (DatabaseListOptions.Count == 0)
        {
            ErrorMessage = "No database lists found. Create a database list before adding a job.";
            return;
        }

        // A null value marks this editor session as an add.
        _originalName = null;

        DialogTitle = "Add Job";
        JobName = string.Empty;
        QueryFilePath = string.Empty;
        OutputName = string.Empty;
        Description = string.Empty;
        Schedule = string.Empty;

        OpenEditor();
    }

    [RelayCommand]
    private void EditJob()
    {
        if (SelectedJob == null)
        {
            return;
        }

        // Loads options from the job's stored selections so entries that are no longer valid still
        // show and can be unchecked.
        if (!TryRun(() => LoadOptions(SelectedJob.DatabaseListNames, SelectedJob.Outputs, SelectedJob.Targets)))
        {
            return;
        }

        _originalName = SelectedJob.Name;

        DialogTitle = "Edit Job \"" + SelectedJob.Name + "\"";
        JobName = SelectedJob.Name;
        // Null job fields become empty strings for the text boxes.
        QueryFilePath = SelectedJob.QueryFilePath ?? string.Empty;
        OutputName = SelectedJob.OutputName ?? string.Empty;
        Description = SelectedJob.Description ?? string.Empty;
        Schedule = SelectedJob.Schedule ?? string.Empty;

        OpenEditor();
    }

    private void OpenEditor()
    {
        // Clears any error left over from the last time the editor was open.
        EditorError = null;
        IsAddEditDialogOpen = true;
    }

    [RelayCommand]
    private void SaveJob()
    {
        // Checks run in this order: name, query path, lists, outputs, schedule, duplicates. Only
        // the first failure is shown.
        string name = JobName.Trim();

        EditorError = ConfigurationName.Validate(name, "Job");
        if (EditorError != null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(QueryFilePath))
        {
            EditorError = "Query file path is required";
            return;
        }

        List<string> selectedLists = DatabaseListOptions.Where(o => o.IsSelected).Select(o => o.Name).ToList();
        if (selectedLists.Count == 0)
        {
            EditorError = "Select at least one database list";
            return;
        }

        List<string> targets = TargetOptions.Where(o => o.IsSelected).Select(o => o.Name).ToList();

        List<string> outputs = OutputOptions.Where(o => o.IsSelected).Select(o => o.Name).ToList();
        // Outputs are required only when a target is selected, so a job with no targets may also
        // have no outputs.
        if (outputs.Count == 0 && targets.Count > 0)
        {
            EditorError = "Select at least one output";
            return;
        }

        EditorError = JobSchedule.Validate(Schedule);
        if (EditorError != null)
        {
            return;
        }

        // The duplicate check ignores case and leaves out the original name. Example: renaming
        // "Daily" to "daily" passes, because it matches the original.
        if (Jobs.Any(j => string.Equals(j.Name, name, StringComparison.OrdinalIgnoreCase)
                          && !string.Equals(j.Name, _originalName, StringComparison.OrdinalIgnoreCase)))
        {
            EditorError = "Job \"" + name + "\" already exists";
            return;
        }

        var job = new Job
        {
            Name = name,
            QueryFilePath = QueryFilePath.Trim(),
            DatabaseListNames = selectedLists,
            OutputName = string.IsNullOrWhiteSpace(OutputName) ? name : OutputName.Trim(),
            Outputs = outputs,
            Targets = targets,
            Description = Description.Trim(),
            Schedule = string.IsNullOrWhiteSpace(Schedule) ? null : Schedule.Trim()
        };

        try
        {
            // This comparison is case-sensitive, so a change in case alone still deletes the old
            // entry before the new one is written.
            if (_originalName != null && _originalName != name)
            {
                _calsavoSession.Configuration.DeleteJob(_originalName);
            }
            _calsavoSession.Configuration.AddOrUpdateJob(job);

            IsAddEditDialogOpen = false;
            LoadJobs();
            // LoadJobs restored the old selection by its old name, so the job is selected again
            // under its saved name.
            SelectedJob = Jobs.FirstOrDefault(j => j.Name == name);
            StatusMessage = _originalName == null ? "Job \"" + name + "\" added" : "Job \"" + name + "\" updated";
        }
        catch (Exception ex)
        {
            // Storage errors appear inside the editor, and the dialog stays open.
            EditorError = ex.Message;
        }
    }

    [RelayCommand]
    private async Task BrowseQueryFileAsync()
    {
        string workspacePath = WorkspacePath;
        string queriesDir = Path.Combine(workspacePath, QUERIES_DIRECTORY_NAME);

        string? path = await _dialogService.PickFileAsync(
            "Select query file",
            Directory.Exists(queriesDir) ? queriesDir : workspacePath,
            ("SQL files", new[] { "*.sql" }),
            ("All files", new[] { "*" }));

        if (path == null)
        {
            return;
        }

        // prefer a workspace-relative path
        string relative = Path.GetRelativePath(workspacePath, path);
        // Keeps the relative path only for files inside the workspace. A result starting with ".."
        // lies outside it, and a rooted result means the file is on another root, so the absolute
        // path is used.
        QueryFilePath = relative.StartsWith("..") || Path.IsPathRooted(relative) ? path : relative;
    }

    [RelayCommand]
    private void OpenQueryFile()
    {
        if (SelectedJob == null)
        {
            return;
        }

        string stored = SelectedJob.QueryFilePath ?? string.Empty;
        // Resolves the stored path the same way the editor hint does.
        string? path = FindQueryFile(stored);
        if (path == null)
        {
            ErrorMessage = $"Query file \"{stored}\" was not found";
            return;
        }

        _dialogService.Open(path);
    }

    [RelayCommand]
    private void RunJob()
    {
        if (SelectedJob == null)
        {
            return;
        }

        // Passes the job name as the navigation parameter for the run screen.
        _messenger.Send(new NavigateMessage(typeof(RunJobViewModel), SelectedJob.Name));
    }

    [RelayCommand]
    private void DeleteJob()
    {
        if (SelectedJob == null)
        {
            return;
        }

        // Only opens the confirmation; ConfirmDelete does the actual deletion.
        IsDeleteDialogOpen = true;
    }

    [RelayCommand]
    private void ConfirmDelete()
    {
        if (SelectedJob == null)
        {
            return;
        }

        // The name is kept before the selection is cleared, for the delete call and the status
        // text.
        string name = SelectedJob.Name;
        IsDeleteDialogOpen = false;

        // TryRun reports success, so the list and status change only when the delete succeeded.
        if (TryRun(() => _calsavoSession.Configuration.DeleteJob(name)))
        {
            // Clearing first makes LoadJobs restore no selection, so nothing is selected
            // afterwards.
            SelectedJob = null;
            LoadJobs();
            StatusMessage = "Job \"" + name + "\" deleted";
        }
    }

    [RelayCommand]
    private void CancelDialog()
    {
        // Closes whichever dialog is open; no edits are written.
        IsAddEditDialogOpen = false;
        IsDeleteDialogOpen = false;
    }

    [RelayCommand]
    private void Refresh()
    {
        LoadJobs();
    }

    /// <summary>
    /// Typing in the schedule clears the error shown after a failed save.
    /// </summary>
    partial void OnScheduleChanged(string value) => EditorError = null;
}
