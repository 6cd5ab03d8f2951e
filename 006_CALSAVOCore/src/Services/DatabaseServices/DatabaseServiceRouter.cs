using System.Data;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Secrets;

namespace CALSAVO.Core.Services.DatabaseServices;

/// <summary>Lists the online databases of a server and runs a query on one of them.</summary>
public interface IDatabaseService
{
    Task<IReadOnlyList<string>> GetDatabasesAsync(DatabaseServer server, CancellationToken cancellationToken);
    Task<DataTable> QueryAsync(DatabaseServer server, string database, string sql, CancellationToken cancellationToken);
}

// CONTRACT STUB: replaced by the job-run helper (issue 4)
public class DatabaseServiceRouter(SecretResolver secrets)
{
    public bool IsSupported(DatabaseServer.DatabaseServerType type) => throw new NotImplementedException();
    /// <exception cref="NotSupportedException">The type has no service.</exception>
    public IDatabaseService For(DatabaseServer.DatabaseServerType type) => throw new NotImplementedException();
}
