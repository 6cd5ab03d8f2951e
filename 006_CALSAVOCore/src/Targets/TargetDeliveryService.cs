using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Plugins;
using CALSAVO.Core.Secrets;

namespace CALSAVO.Core.Targets;

/// <summary>What a delivery hands a target: the files and the figures for the placeholders.</summary>
public class DeliveryRequest
{
    public required string WorkingDirectory { get; init; }
    public required Job Job { get; init; }
    public IReadOnlyList<string> Files { get; init; } = [];
    public int TotalRows { get; init; }
    public int DatabaseCount { get; init; }
    public int FailedCount { get; init; }
}

// CONTRACT STUB: replaced by the targets-and-plugins helper (issue 5); the job-run helper writes the File type
public class TargetDeliveryService(SecretResolver secrets, PluginCatalog plugins)
{
    /// <summary>Delivers the files to one target; a failure comes back in the result.</summary>
    public Task<TargetResult> DeliverAsync(Target target, DeliveryRequest request, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    /// <summary>Sends one small test file; a failure comes back in the result.</summary>
    public Task<TargetResult> SendTestAsync(Target target, string workingDirectory, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}

// CONTRACT STUB: replaced by the targets-and-plugins helper (issue 5)
public static class TargetValidator
{
    public static string? Validate(Target target) => throw new NotImplementedException();
    public static string? Validate(Target target, PluginCatalog plugins) => throw new NotImplementedException();
}
