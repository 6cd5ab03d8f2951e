using System.Data;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Targets;

namespace CALSAVO.Core.Models;

/// <summary>How one database of a run went.</summary>
public class DatabaseResult
{
    public string? ServerName { get; init; }
    public string DatabaseName { get; init; } = string.Empty;
    public int RowCount { get; init; }
    public Exception? Exception { get; init; }
}

public class JobRunResult
{
    public required Job Job { get; init; }
    public DataTable? Data { get; set; }
    public List<DatabaseResult> DatabaseResults { get; } = new();
    public List<TargetResult> TargetResults { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<string> FailedOutputs { get; } = new();
    public List<string> OutputFiles { get; } = new();
    public TimeSpan Duration { get; set; }
    public int TotalRows { get; set; }
    public bool ScreenOnly { get; set; }
    public bool DeliveryDiscarded { get; set; }

    public int FailedCount => DatabaseResults.Count(r => r.Exception is not null);
    public int FailedTargetCount => TargetResults.Count(r => !r.Succeeded);
    public bool Succeeded => FailedCount == 0 && FailedTargetCount == 0 && FailedOutputs.Count == 0;
}
