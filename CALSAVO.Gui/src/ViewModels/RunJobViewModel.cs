using System.Collections.ObjectModel;
using System.Data;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CALSAVO.Core;
using CALSAVO.Core.Models;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Services;
using CALSAVO.Core.Targets;
using CALSAVO.Gui.Messages;
using CALSAVO.Gui.Models;
using CALSAVO.Gui.Services;
using CALSAVO.Licensing;

namespace CALSAVO.Gui.ViewModels;

/// <summary>
/// The Run Job page: runs a job through the job runner as "calsavo run job" does, with its
/// progress per database, the merged result, warnings, target results and files, and the
/// review step (deliver or discard) when asked for.
/// </summary>
public partial class RunJobViewModel : ViewModelBase, INavigationAware
{
    private readonly CalsavoSession _calsavoSession;
    private readonly JobRunner _jobRunner;
    private readonly LicenseService _license;
    private readonly IDialogService _dialogService;
    private readonly IMessenger _messenger;
    private readonly Dictionary<DatabaseRunItem, DateTime> _started = new();
    private CancellationTokenSource? _cancellation;
    private TaskCompletionSource<bool>? _reviewAnswer;

    [ObservableProperty]
    private ObservableCollection<Job> _jobs = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedJob), nameof(SelectedJobDatabaseLists), nameof(SelectedJobOutputs), nameof(SelectedJobTargets))]
    [NotifyCanExecuteChangedFor(nameof(RunJobCommand))]
    private Job? _selectedJob;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunJobCommand), nameof(CancelCommand))]
    private bool _isRunning;

    [ObservableProperty]
    private string? _outputDirectory;

    [ObservableProperty]
    private int _maxParallel = new JobRunOptions().MaxDegreeOfParallelism;

    [ObservableProperty]
    private bool _previewBeforeDeliver;

    [ObservableProperty]
    private bool _hasLicenseError;

    [ObservableProperty]
    private string? _licenseErrorMessage;

    [ObservableProperty]
    private string? _statusText;

    [ObservableProperty]
    private bool _isSuccess;

    [ObservableProperty]
    private bool _isWarning;

    [ObservableProperty]
    private int _progressMaximum = 1;

    [ObservableProperty]
    private int _progressValue;

    [ObservableProperty]
    private bool _isProgressIndeterminate;

    [ObservableProperty]
    private bool _isAwaitingDelivery;

    [ObservableProperty]
    private int _selectedTabIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResults), nameof(ResultsHeader))]
    private ResultTable? _resultTable;

    [ObservableProperty]
    private bool _hasDetails;

    [ObservableProperty]
    private string _detailsHeader = "Details";

    public ObservableCollection<DatabaseRunItem> DatabaseItems { get; } = new();
    public ObservableCollection<string> Warnings { get; } = new();
    public ObservableCollection<TargetResult> TargetResults { get; } = new();
    public ObservableCollection<string> Files { get; } = new();

    public bool HasSelectedJob => SelectedJob != null;
    public string SelectedJobDatabaseLists => string.Join(", ", SelectedJob?.DatabaseListNames ?? []);
    public string SelectedJobOutputs => string.Join(", ", SelectedJob?.Outputs ?? []);
    public string SelectedJobTargets => SelectedJob is null ? string.Empty
        : SelectedJob.Targets.Count == 0 ? "none, the result is shown here" : string.Join(", ", SelectedJob.Targets);

    public bool HasResults => ResultTable != null;
    public string ResultsHeader => $"Result ({ResultTable?.Rows.Count ?? 0} rows)";

    public RunJobViewModel(
        CalsavoSession calsavoSession,
        JobRunner jobRunner,
        LicenseService license,
        IDialogService dialogService,
        IMessenger messenger)
    {
        _calsavoSession = calsavoSession;
        _jobRunner = jobRunner;
        _license = license;
        _dialogService = dialogService;
        _messenger = messenger;
    }

    public void OnNavigatedTo(object? parameter)
    {
        if (!IsRunning)
            LoadJobs();
        if (parameter is string name && !IsRunning)
            SelectedJob = Jobs.FirstOrDefault(j => j.Name == name) ?? SelectedJob;
        ShowLicense(null);
    }

    private void LoadJobs()
    {
        var selectedName = SelectedJob?.Name;
        TryRun(() => Jobs = new ObservableCollection<Job>(
            _calsavoSession.Configuration.GetAllJobs().OrderBy(j => j.Name, StringComparer.OrdinalIgnoreCase)));
        SelectedJob = Jobs.FirstOrDefault(j => j.Name == selectedName) ?? Jobs.FirstOrDefault();
    }

    private void ShowLicense(string? message)
    {
        var status = _license.GetStatus();
        HasLicenseError = message != null || !status.CanRun;
        LicenseErrorMessage = message ?? (status.CanRun ? null : status.Message);
    }

    [RelayCommand]
    private void RefreshJobs() => LoadJobs();

    [RelayCommand]
    private async Task BrowseOutputDirectoryAsync()
    {
        var folder = await _dialogService.PickFolderAsync("Also keep the files in this folder", OutputDirectory);
        if (folder is not null)
            OutputDirectory = folder;
    }

    [RelayCommand]
    private void OpenOutputFolder()
    {
        var path = string.IsNullOrWhiteSpace(OutputDirectory)
            ? Path.Combine(_calsavoSession.Context.WorkingDirectory, "output")
            : OutputDirectory;
        Directory.CreateDirectory(path);
        _dialogService.Open(path);
    }

    [RelayCommand]
    private void OpenLicensePage() => _messenger.Send(new NavigateMessage(typeof(LicenseViewModel)));

    [RelayCommand]
    private void OpenFile(string? path)
    {
        if (!string.IsNullOrEmpty(path))
            _dialogService.Open(path);
    }

    [RelayCommand]
    private void ShowInFolder(string? path)
    {
        if (!string.IsNullOrEmpty(path))
            _dialogService.Reveal(path);
    }

    private bool CanRunJob() => SelectedJob != null && !IsRunning;

    [RelayCommand(CanExecute = nameof(CanRunJob))]
    private async Task RunJobAsync()
    {
        var job = SelectedJob!;
        ErrorMessage = null;
        StatusMessage = null;
        DatabaseItems.Clear();
        _started.Clear();
        Warnings.Clear();
        TargetResults.Clear();
        Files.Clear();
        ResultTable = null;
        HasDetails = false;
        IsSuccess = IsWarning = false;
        SelectedTabIndex = 0;
        ShowLicense(null);

        var reviewAnswer = _reviewAnswer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var options = new JobRunOptions
        {
            OutputDirectory = string.IsNullOrWhiteSpace(OutputDirectory) ? null : OutputDirectory.Trim(),
            MaxDegreeOfParallelism = MaxParallel,
            KeepData = true,
            AllowJobsWithoutTargets = true,
            ReviewBeforeDelivery = PreviewBeforeDeliver && job.Targets.Count > 0
                ? (table, _) =>
                {
                    Dispatcher.UIThread.Post(() => ShowReview(table));
                    return reviewAnswer.Task;
                }
                : null
        };

        using var cancellation = _cancellation = new CancellationTokenSource();
        var progress = new Progress<JobProgress>(OnProgress);
        IsRunning = true;
        IsProgressIndeterminate = true;
        ProgressValue = 0;
        StatusText = "Resolving databases";
        try
        {
            var result = await Task.Run(() => _jobRunner.RunAsync(job, options, progress, cancellation.Token));
            ShowResult(result);
        }
        catch (OperationCanceledException)
        {
            StatusText = "Job cancelled";
            IsWarning = true;
            foreach (var item in DatabaseItems.Where(i => i.Status == DatabaseRunStatus.Running))
                item.Status = DatabaseRunStatus.Cancelled;
        }
        catch (LicenseException ex)
        {
            StatusText = null;
            ShowLicense(ex.Message);
        }
        catch (Exception ex)
        {
            StatusText = "Job failed";
            ErrorMessage = $"Job {job.Name} failed: {ex.Message}";
        }
        finally
        {
            IsRunning = false;
            IsAwaitingDelivery = false;
            IsProgressIndeterminate = false;
            _cancellation = null;
        }
    }

    [RelayCommand(CanExecute = nameof(IsRunning))]
    private void Cancel()
    {
        _cancellation?.Cancel();
        _reviewAnswer?.TrySetResult(false);
    }

    [RelayCommand]
    private void Deliver() => AnswerReview(true);

    [RelayCommand]
    private void Discard() => AnswerReview(false);

    private void AnswerReview(bool deliver)
    {
        IsAwaitingDelivery = false;
        StatusText = deliver ? "Delivering to targets" : "Discarding the result";
        _reviewAnswer?.TrySetResult(deliver);
    }

    private void ShowReview(DataTable table)
    {
        ResultTable = ResultTable.From(table);
        IsAwaitingDelivery = true;
        IsProgressIndeterminate = false;
        StatusText = $"Review: {table.Rows.Count} rows. Deliver them to the job's targets or discard them.";
        SelectedTabIndex = 1;
    }

    private void OnProgress(JobProgress p)
    {
        switch (p.Stage)
        {
            case JobProgressStage.CollectingDatabases:
                IsProgressIndeterminate = false;
                ProgressMaximum = Math.Max(1, p.Total);
                ProgressValue = 0;
                StatusText = $"Querying {p.Total} databases";
                break;
            case JobProgressStage.DatabaseStarting:
                var item = new DatabaseRunItem(p.ServerName ?? string.Empty, p.DatabaseName ?? string.Empty)
                {
                    Status = DatabaseRunStatus.Running
                };
                _started[item] = DateTime.UtcNow;
                DatabaseItems.Add(item);
                break;
            case JobProgressStage.DatabaseFinished:
                var done = DatabaseItems.FirstOrDefault(i => i.Status == DatabaseRunStatus.Running &&
                                                             i.ServerName == (p.ServerName ?? string.Empty) &&
                                                             i.DatabaseName == (p.DatabaseName ?? string.Empty));
                if (done is null)
                {
                    done = new DatabaseRunItem(p.ServerName ?? string.Empty, p.DatabaseName ?? string.Empty);
                    DatabaseItems.Add(done);
                }
                done.Status = p.Error is null ? DatabaseRunStatus.Succeeded : DatabaseRunStatus.Failed;
                done.RowCount = p.RowCount;
                done.Error = p.Error?.Message;
                if (_started.TryGetValue(done, out var started))
                    done.Duration = DatabaseRunItem.FormatDuration(DateTime.UtcNow - started);
                ProgressValue++;
                break;
            case JobProgressStage.WritingOutputs:
                ProgressMaximum = Math.Max(1, p.Total);
                ProgressValue = 0;
                StatusText = "Writing outputs";
                break;
            case JobProgressStage.AwaitingReview:
                StatusText = "Waiting for your review";
                break;
            case JobProgressStage.Delivering:
                ProgressMaximum = Math.Max(1, p.Total);
                ProgressValue = 0;
                StatusText = "Delivering to targets";
                break;
            case JobProgressStage.OutputFinished:
            case JobProgressStage.TargetFinished:
                ProgressValue++;
                break;
        }
    }

    private void ShowResult(JobRunResult result)
    {
        // A list that could not be read has a failed result but no progress of its own
        foreach (var failedList in result.DatabaseResults.Where(r => r.Exception != null && !DatabaseItems.Any(i => i.DatabaseName == r.DatabaseName && i.ServerName == (r.ServerName ?? string.Empty))))
            DatabaseItems.Add(new DatabaseRunItem(failedList.ServerName ?? string.Empty, failedList.DatabaseName) { Status = DatabaseRunStatus.Failed, Error = failedList.Exception!.Message });
        foreach (var warning in result.Warnings)
            Warnings.Add(warning);
        foreach (var output in result.FailedOutputs)
            Warnings.Add("Output failed: " + output);
        foreach (var target in result.TargetResults)
            TargetResults.Add(target);
        foreach (var file in result.OutputFiles)
            Files.Add(file);
        if (result.Data != null)
            ResultTable = ResultTable.From(result.Data);

        var failed = result.FailedCount;
        StatusText = (result.Succeeded ? "Done" : "Done with errors") +
                     $" in {result.Duration:hh\\:mm\\:ss}: {result.TotalRows} rows from {result.DatabaseResults.Count - failed} databases" +
                     (failed > 0 ? $", {failed} failed" : string.Empty) +
                     (result.FailedTargetCount > 0 ? $", {result.FailedTargetCount} target(s) failed" : string.Empty) +
                     (result.DeliveryDiscarded ? ". Result discarded, nothing was delivered"
                         : result.ScreenOnly ? ". The job has no targets, the result is only shown here" : string.Empty);
        IsSuccess = result.Succeeded;
        IsWarning = !result.Succeeded;
        ProgressValue = ProgressMaximum;

        var details = Warnings.Count + TargetResults.Count + Files.Count;
        HasDetails = details > 0;
        DetailsHeader = $"Details ({details})";
        SelectedTabIndex = HasResults && failed == 0 ? 1 : 0;
    }
}
