using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CALSAVO.Gui.Models;

/// <summary>
/// One database row in the run panel: where we are with it, how many rows came back, and how
/// long it took.
/// </summary>
public partial class DatabaseRunItem(string serverName, string databaseName) : ObservableObject
{
    public string ServerName { get; } = serverName ?? string.Empty;
    public string DatabaseName { get; } = databaseName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFailed), nameof(IsSucceeded), nameof(StatusText))]
    private DatabaseRunStatus _status;

    [ObservableProperty]
    private int _rowCount;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string _duration = string.Empty;

    public bool IsFailed => Status == DatabaseRunStatus.Failed;

    public bool IsSucceeded => Status == DatabaseRunStatus.Succeeded;

    public string StatusText => Status switch
    {
        DatabaseRunStatus.Running => "Running...",
        DatabaseRunStatus.Succeeded => "Done",
        DatabaseRunStatus.Cancelled => "Cancelled",
        _ => "Failed",
    };

    public static string FormatDuration(TimeSpan duration) =>
        duration.TotalSeconds < 60 ? $"{duration.TotalSeconds:0.0} s" : duration.ToString(@"hh\:mm\:ss");
}
