using System.Data;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Secrets;
using Npgsql;

namespace CALSAVO.Core.Services.DatabaseServices;

/// <summary>PostgreSQL: the databases that are no template and allow connections.</summary>
public class PostgreSqlDatabaseService(SecretResolver secrets) : IDatabaseService
{
    public async Task<IReadOnlyList<string>> GetDatabasesAsync(DatabaseServer server, CancellationToken cancellationToken)
    {
        var builder = Builder(server);
        // Without a database Npgsql opens the one named after the user, which seldom exists
        if (string.IsNullOrEmpty(builder.Database)) builder.Database = "postgres";

        await using var connection = new NpgsqlConnection(builder.ConnectionString);
        return await QueryResults.ReadNamesAsync(connection,
            "SELECT datname FROM pg_database WHERE NOT datistemplate AND datallowconn ORDER BY datname", cancellationToken);
    }

    public async Task<DataTable> QueryAsync(DatabaseServer server, string database, string sql, CancellationToken cancellationToken)
    {
        var builder = Builder(server);
        builder.Database = database;

        await using var connection = new NpgsqlConnection(builder.ConnectionString);
        return await QueryResults.ReadAsync(connection, sql, cancellationToken);
    }

    private NpgsqlConnectionStringBuilder Builder(DatabaseServer server)
        => new(secrets.Resolve(server.ConnectionString) ?? string.Empty);
}
