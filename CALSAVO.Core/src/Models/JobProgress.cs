namespace CALSAVO.Core.Models;

/// <summary>The steps of a run, in the order they are reported.</summary>
public enum JobProgressStage
{
    /// <summary>The databases are known; Total is their number.</summary>
    CollectingDatabases,
    DatabaseStarting,
    /// <summary>One database is done, with RowCount or Error.</summary>
    DatabaseFinished,
    /// <summary>Total is the number of outputs.</summary>
    WritingOutputs,
    OutputFinished,
    AwaitingReview,
    /// <summary>Total is the number of targets.</summary>
    Delivering,
    TargetFinished
}

public class JobProgress
{
    public JobProgressStage Stage { get; init; }
    public int Total { get; init; }
    public string? ServerName { get; init; }
    public string? DatabaseName { get; init; }
    public int RowCount { get; init; }
    public Exception? Error { get; init; }
}
