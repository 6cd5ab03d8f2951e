namespace CALSAVO.Core.Models.Configuration;

/// <summary>The databases of one server that a job queries: a comma list of names or a regex.</summary>
public class DatabaseList : IConfigurationItem
{
    public enum FilterType { ExactMatch, Regex }

    public string Name { get; set; } = string.Empty;
    /// <summary>Name of the server.</summary>
    public string Server { get; set; } = string.Empty;
    public FilterType Type { get; set; }
    public string Filter { get; set; } = string.Empty;
    public string? Description { get; set; }
}
