/*
 * Checks server and file discovery against database servers running on this machine and against a
 * temporary folder tree. The first test drains the asynchronous discovery stream under a time
 * limit. It then asks each running server for its version directly and compares that with what
 * discovery reported. The second test builds a real SQLite file, an empty one, an MDF file and
 * decoy files, then checks the entries, order, names and limit that FindFiles returns. Each test
 * instance gets its own temporary folder, which Dispose deletes with its contents.
 */
using CALSAVO.Core.Services.Discovery;
using CALSAVO.Tests.Running;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Npgsql;
using static CALSAVO.Core.Models.Configuration.DatabaseServer;

namespace CALSAVO.Tests.Discovery;

public class ServerDiscoveryTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own folder and sees
    /// none of another test's files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("calsavo-discovery-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task Searching_this_computer_finds_the_postgresql_and_mariadb_servers_with_type_and_version()
    {
        // Bounds how long discovery may run, so a host that never answers cannot hold the test
        // open indefinitely.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var found = new List<DiscoveredServer>();
        // All results are collected first so that Assert.Single below can check that a port is
        // reported exactly once.
        await foreach (var server in new ServerDiscovery().DiscoverAsync(new ServerDiscoveryOptions(), timeout.Token))
            found.Add(server);

        await using var mariaDb = new MySqlConnection(RunningHosts.Get(RunningHosts.MARIADB));
        await mariaDb.OpenAsync();
        var mariaDbVersion = (string?)await new MySqlCommand("SELECT VERSION()", mariaDb).ExecuteScalarAsync();
        // Entries are picked by their Source text, which names the probed port; Assert.Single also
        // fails if the port shows up twice.
        var mariaDbFound = Assert.Single(found, s => s.Source == "port 3306");
        Assert.Equal(DatabaseServerType.MARIADB, mariaDbFound.ServerType);
        Assert.Equal(mariaDbVersion, mariaDbFound.Version);
        Assert.Equal("127.0.0.1", mariaDbFound.Address);
        // The expected connection string carries a secret reference where a password would go, not
        // a literal credential.
        Assert.Equal("Server=127.0.0.1;User ID=root;Password={secret:mariadb-local}", mariaDbFound.ConnectionString);

        // Database=postgres is appended so the version query opens the maintenance database that a
        // PostgreSQL server has by default.
        await using var postgreSql = new NpgsqlConnection(RunningHosts.Get(RunningHosts.POSTGRESQL) + ";Database=postgres");
        await postgreSql.OpenAsync();
        var postgreSqlVersion = (string?)await new NpgsqlCommand("SHOW server_version", postgreSql).ExecuteScalarAsync();
        var postgreSqlFound = Assert.Single(found, s => s.Source == "port 5432");
        Assert.Equal(DatabaseServerType.POSTGRESQL, postgreSqlFound.ServerType);
        Assert.Equal(postgreSqlVersion, postgreSqlFound.Version);
        // Just the prefix is compared; the test does not pin down the rest of the string.
        Assert.StartsWith("Host=127.0.0.1;Username=postgres;", postgreSqlFound.ConnectionString);

        // Suggested names must be lowercase letters, digits and hyphens and must not start with a
        // hyphen; the next test shows "Sales 2024.db" becoming "sales-2024".
        Assert.All(found, s => Assert.Matches("^[a-z0-9][a-z0-9-]*$", s.SuggestedName));
        // Server entries are expected to need credentials, unlike the file entries checked in the
        // next test.
        Assert.All(found, s => Assert.True(s.NeedsCredentials));
    }

    [Fact]
    public void FindFiles_lists_the_database_files_of_a_folder_tree_and_the_folder_itself_up_to_the_limit()
    {
        // Pooling=False releases the file handle when the connection is disposed, so Dispose can
        // delete the folder afterwards.
        var sqlite = Path.Combine(_folder, "Sales 2024.db");
        using (var connection = new SqliteConnection($"Data Source={sqlite};Pooling=False"))
        {
            connection.Open();
            new SqliteCommand("CREATE TABLE t (id INTEGER)", connection).ExecuteNonQuery();
        }
        Directory.CreateDirectory(Path.Combine(_folder, "sub", "deeper"));
        var empty = Path.Combine(_folder, "sub", "new.sqlite3");
        // A zero-byte file with a .sqlite3 extension is still expected as an SQLite file.
        File.WriteAllBytes(empty, []);
        var mdf = Path.Combine(_folder, "sub", "deeper", "Orders.MDF");
        // The upper-case .MDF extension is still expected as an MSSQL LocalDB file, so the
        // extension match ignores case.
        File.WriteAllBytes(mdf, [1, 2, 3]);
        // Thumbs.db and notes.txt are absent from the expected list: the first despite its .db
        // extension, the second for its extension.
        File.WriteAllText(Path.Combine(_folder, "Thumbs.db"), "not a database");
        File.WriteAllText(Path.Combine(_folder, "sub", "notes.txt"), "text");

        // A trailing separator is passed, yet the expected folder entries use the path without it.
        var found = ServerDiscovery.FindFiles(_folder + Path.DirectorySeparatorChar);

        // The exact sequence is asserted: both recursive folder entries come first, followed by
        // the file entries. The folder entries use the recursive types because database files sit
        // in subfolders.
        Assert.Equal(
        [
            (DatabaseServerType.SQLITE_FOLDER_RECURSIVE, _folder),
            (DatabaseServerType.MSSQL_LOCALDB_FOLDER_RECURSIVE, _folder),
            (DatabaseServerType.SQLITE_FILE, sqlite),
            (DatabaseServerType.MSSQL_LOCALDB_FILE, mdf),
            (DatabaseServerType.SQLITE_FILE, empty)
        ], found.Select(s => (s.ServerType, s.ConnectionString)));
        Assert.All(found, s => Assert.Equal("folder", s.Source));
        // Index 2 is the "Sales 2024.db" entry. Its name is lowercased, the space becomes a hyphen
        // and the extension is dropped.
        Assert.Equal("sales-2024", found[2].SuggestedName);
        Assert.False(found[2].NeedsCredentials);

        // With limit 1, the result still holds the folder entry alongside a single file entry.
        var limited = ServerDiscovery.FindFiles(_folder, limit: 1);
        Assert.Single(limited, s => s.ServerType is DatabaseServerType.SQLITE_FILE or DatabaseServerType.MSSQL_LOCALDB_FILE);
        Assert.Single(limited, s => s.ConnectionString == _folder);

        // Only the folder's own files: the folder type without subfolders
        var subFolder = ServerDiscovery.FindFiles(Path.Combine(_folder, "sub", "deeper"));
        // sub/deeper has no subfolders, so its folder entry at index 0 takes the non-recursive
        // LocalDB type.
        Assert.Equal(DatabaseServerType.MSSQL_LOCALDB_FOLDER, subFolder[0].ServerType);
    }
}
