using System.Data;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Secrets;
using MySqlConnector;

namespace CALSAVO.Core.Services.DatabaseServices;

/// <summary>MySQL and MariaDB: SHOW DATABASES without the system schemas.</summary>
public class MySqlDatabaseService(SecretResolver secrets) : IDatabaseService
{
    private static readonly HashSet<string> SystemSchemas = new(StringComparer.OrdinalIgnoreCase)
    {
        "information_schema", "mysql", "performance_schema", "sys"
    };

    public async Task<IReadOnlyList<string>> GetDatabasesAsync(DatabaseServer server, CancellationToken cancellationToken)
    {
        await using var connection = new MySqlConnection(Builder(server).ConnectionString);
        var databases = await QueryResults.ReadNamesAsync(connection, "SHOW DATABASES", cancellationToken);
        return databases.Where(name => !SystemSchemas.Contains(name)).ToList();
    }

    public async Task<DataTable> QueryAsync(DatabaseServer server, string database, string sql, CancellationToken cancellationToken)
    {
        var builder = Builder(server);
        builder.Database = database;

        await using var connection = new MySqlConnection(builder.ConnectionString);
        return await QueryResults.ReadAsync(connection, sql, cancellationToken);
    }

    private MySqlConnectionStringBuilder Builder(DatabaseServer server)
        => new(secrets.Resolve(server.ConnectionString) ?? string.Empty);
}
