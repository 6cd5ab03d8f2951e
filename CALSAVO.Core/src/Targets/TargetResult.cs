namespace CALSAVO.Core.Targets;

/// <summary>The outcome of a delivery to one target, or of a test.</summary>
public class TargetResult
{
    public string TargetName { get; init; } = string.Empty;
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;
}
