using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Services.DatabaseServices;

namespace CALSAVO.Core.Workspaces;

public class ConnectionCheckResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;
}

public class ListPreview : ConnectionCheckResult
{
    public IReadOnlyList<string> Databases { get; init; } = [];
}

// CONTRACT STUB: replaced by the job-run helper (issue 4)
public class ConnectionChecks(DatabaseServiceRouter router)
{
    public Task<ConnectionCheckResult> TestServerAsync(DatabaseServer server, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<ListPreview> PreviewListAsync(DatabaseList list, DatabaseServer server, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<(IReadOnlyList<string> Databases, string? Error)> GetDatabasesAsync(DatabaseServer server, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
