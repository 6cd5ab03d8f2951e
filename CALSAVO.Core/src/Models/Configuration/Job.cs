namespace CALSAVO.Core.Models.Configuration;

/// <summary>One query run on the databases of its lists, written to its outputs and delivered to its targets.</summary>
public class Job : IConfigurationItem
{
    public string Name { get; set; } = string.Empty;
    /// <summary>Relative to the workspace (or its queries folder), or rooted.</summary>
    public string QueryFilePath { get; set; } = string.Empty;
    public List<string> DatabaseListNames { get; set; } = new();
    /// <summary>Base name of the output files; the job name when empty.</summary>
    public string? OutputName { get; set; }
    /// <summary>Output formats: CSV, JSON, HTML, Excel or a plugin's output name.</summary>
    public List<string> Outputs { get; set; } = new();
    /// <summary>Names of the targets the files are delivered to.</summary>
    public List<string> Targets { get; set; } = new();
    public string? Description { get; set; }
    /// <summary>Cron schedule for the agent; null when not scheduled.</summary>
    public string? Schedule { get; set; }
}
