namespace CALSAVO.Agent;

/// <summary>
/// Settings of the calsavo-agent worker, bound from the "Agent" configuration section.
/// </summary>
public class AgentOptions
{
    public const string SECTION = "Agent";

    /// <summary>
    /// Workspace containing the .calsavo folder to run scheduled jobs from.
    /// </summary>
    public string? Workspace { get; set; }

    /// <summary>
    /// Overrides the output directory of all scheduled jobs.
    /// </summary>
    public string? OutputDirectory { get; set; }

    /// <summary>
    /// Time zone of the cron expressions, by default the local time zone of the service.
    /// </summary>
    public string? TimeZone { get; set; }

    /// <summary>
    /// Number of databases any job is run against in parallel.
    /// </summary>
    public int MaxDegreeOfParallelism { get; set; } = 4;

    /// <summary>
    /// How often the jobs of the workspace are re-read, so that job files added, changed or removed
    /// in the workspace are picked up without restarting the service.
    /// </summary>
    public TimeSpan RefreshInterval { get; set; } = TimeSpan.FromSeconds(30);
}
