using System.Data;

namespace CALSAVO.Core.Models;

public class JobRunOptions
{
    /// <summary>A folder that keeps a copy of the output files as well.</summary>
    public string? OutputDirectory { get; set; }
    public int MaxDegreeOfParallelism { get; set; } = 4;
    /// <summary>Keep the merged table in JobRunResult.Data.</summary>
    public bool KeepData { get; set; }
    /// <summary>Run a job without targets; its result is then ScreenOnly.</summary>
    public bool AllowJobsWithoutTargets { get; set; }
    /// <summary>Asked with the merged table before delivery; false discards the result.</summary>
    public Func<DataTable, CancellationToken, Task<bool>>? ReviewBeforeDelivery { get; set; }
}
