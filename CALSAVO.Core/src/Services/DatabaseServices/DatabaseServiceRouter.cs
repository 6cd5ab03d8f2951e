using System.Data;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Secrets;
using static CALSAVO.Core.Models.Configuration.DatabaseServer;

namespace CALSAVO.Core.Services.DatabaseServices;

/// <summary>Lists the online databases of a server and runs a query on one of them.</summary>
public interface IDatabaseService
{
    Task<IReadOnlyList<string>> GetDatabasesAsync(DatabaseServer server, CancellationToken cancellationToken);
    Task<DataTable> QueryAsync(DatabaseServer server, string database, string sql, CancellationToken cancellationToken);
}

/// <summary>The database service of each server type.</summary>
public class DatabaseServiceRouter(SecretResolver secrets)
{
    private readonly Dictionary<DatabaseServerType, IDatabaseService> _services = new()
    {
        [DatabaseServerType.MSSQL] = new SqlServerDatabaseService(secrets),
        [DatabaseServerType.MSSQL_AVAILABILITY_GROUPS] = new SqlServerAvailabilityGroupService(secrets),
        [DatabaseServerType.MSSQL_LOCALDB_FILE] = new LocalDbDatabaseService(DatabaseFileScope.File),
        [DatabaseServerType.MSSQL_LOCALDB_FOLDER] = new LocalDbDatabaseService(DatabaseFileScope.Folder),
        [DatabaseServerType.MSSQL_LOCALDB_FOLDER_RECURSIVE] = new LocalDbDatabaseService(DatabaseFileScope.FolderRecursive),
        [DatabaseServerType.POSTGRESQL] = new PostgreSqlDatabaseService(secrets),
        [DatabaseServerType.MYSQL] = new MySqlDatabaseService(secrets),
        [DatabaseServerType.MARIADB] = new MySqlDatabaseService(secrets),
        [DatabaseServerType.SQLITE_FILE] = new SqliteDatabaseService(DatabaseFileScope.File),
        [DatabaseServerType.SQLITE_FOLDER] = new SqliteDatabaseService(DatabaseFileScope.Folder),
        [DatabaseServerType.SQLITE_FOLDER_RECURSIVE] = new SqliteDatabaseService(DatabaseFileScope.FolderRecursive),
    };

    public bool IsSupported(DatabaseServerType type) => _services.ContainsKey(type);

    /// <exception cref="NotSupportedException">The type has no service.</exception>
    public IDatabaseService For(DatabaseServerType type)
        => _services.TryGetValue(type, out var service)
            ? service
            : throw new NotSupportedException($"{ServerTypeInfo.Describe(type)} servers are not supported.");
}
