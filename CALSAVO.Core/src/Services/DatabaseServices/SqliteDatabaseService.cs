using System.Data;
using CALSAVO.Core.Models.Configuration;
using Microsoft.Data.Sqlite;

namespace CALSAVO.Core.Services.DatabaseServices;

/// <summary>SQLite: one file, or every SQLite .db, .sqlite and .sqlite3 file of a folder (and its subfolders).</summary>
public class SqliteDatabaseService(DatabaseFileScope scope) : IDatabaseService
{
    public Task<IReadOnlyList<string>> GetDatabasesAsync(DatabaseServer server, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<string>>(DatabaseFiles.List(server.ConnectionString, scope, ".db", ".sqlite", ".sqlite3")
            .Where(database => scope == DatabaseFileScope.File || DatabaseFiles.IsSqlite(DatabaseFiles.PathOf(server.ConnectionString, scope, database))).ToList());

    public async Task<DataTable> QueryAsync(DatabaseServer server, string database, string sql, CancellationToken cancellationToken)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabaseFiles.PathOf(server.ConnectionString, scope, database),
            Mode = SqliteOpenMode.ReadOnly,
            // A pooled connection keeps the file open after the run
            Pooling = false
        };

        await using var connection = new SqliteConnection(builder.ConnectionString);
        return await QueryResults.ReadAsync(connection, sql, cancellationToken);
    }
}
