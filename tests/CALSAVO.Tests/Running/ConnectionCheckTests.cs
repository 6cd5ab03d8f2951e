/*
 * Tests the connection checks used before a job runs. It covers a connection failure message,
 * database-list previews over SQLite folders, and listings from the running PostgreSQL and MariaDB
 * servers. One ConnectionChecks instance, built over a database service router with a secret
 * resolver, serves every test in the class. The SQLite cases create real empty database files in a
 * fresh temporary folder per test, which Dispose removes.
 */
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Secrets;
using CALSAVO.Core.Services.DatabaseServices;
using CALSAVO.Core.Workspaces;
using Microsoft.Data.Sqlite;
using static CALSAVO.Core.Models.Configuration.DatabaseServer;

namespace CALSAVO.Tests.Running;

public class ConnectionCheckTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("calsavo-checks-").FullName;
    private readonly ConnectionChecks _checks = new(new DatabaseServiceRouter(new SecretResolver()));

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task Testing_a_server_on_a_closed_port_returns_a_failure_message()
    {
        // The port is one that RunningHosts reports as closed. Npgsql's Timeout is in seconds and
        // bounds the connection attempt.
        var server = new DatabaseServer { Name = "closed", ServerType = DatabaseServerType.POSTGRESQL, ConnectionString = $"Host=127.0.0.1;Port={RunningHosts.ClosedPort()};Username=x;Password=x;Timeout=5" };

        var result = await _checks.TestServerAsync(server);

        Assert.False(result.Succeeded);
        // The message starts with the server's Name; the reason given by the driver follows.
        Assert.StartsWith("Could not connect to closed: ", result.Message);
    }

    /// <summary>
    /// Case one names three databases exactly, in another case, and expects the two that exist plus
    /// a "Not found" note. Case two's anchored regex matches two of the three top-level databases.
    /// Case three searches subfolders too, so the unanchored upper-case pattern also finds
    /// sub/sales_old.sqlite3.
    /// </summary>
    [Theory]
    [InlineData(DatabaseServerType.SQLITE_FOLDER, DatabaseList.FilterType.ExactMatch, "SALES_EU.db, hr.db, gone.db", "hr.db|sales_eu.db", "Not found: gone.db")]
    [InlineData(DatabaseServerType.SQLITE_FOLDER, DatabaseList.FilterType.Regex, "^sales_", "sales_eu.db|Sales_US.sqlite", "2 of the 3")]
    [InlineData(DatabaseServerType.SQLITE_FOLDER_RECURSIVE, DatabaseList.FilterType.Regex, "SALES_", "sales_eu.db|Sales_US.sqlite|sub/sales_old.sqlite3", "3 of the 4")]
    public async Task A_list_picks_its_databases_by_names_or_regex_ignoring_case(DatabaseServerType type, DatabaseList.FilterType filterType,
        string filter, string expected, string message)
    {
        // Opening a SqliteConnection on a missing path creates an empty database file, which is
        // enough for it to be listed.
        foreach (var file in new[] { "sales_eu.db", "Sales_US.sqlite", "hr.db", "sub/sales_old.sqlite3" })
        {
            var path = Path.Combine(_folder, file);
            // Creates the "sub" folder that the nested file needs.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
            connection.Open();
        }
        // This text file matches "sales_" by name but is not counted; the totals in the messages
        // ("of the 3", "of the 4") leave it out.
        File.WriteAllText(Path.Combine(_folder, "sales_notes.txt"), "not a database");
        var server = new DatabaseServer { Name = "files", ServerType = type, ConnectionString = _folder };

        var preview = await _checks.PreviewListAsync(new DatabaseList { Name = "sales", Server = "files", Type = filterType, Filter = filter }, server);

        Assert.True(preview.Succeeded, preview.Message);
        // Names are reported as found on disk, not as written in the filter: "sales_eu.db" rather
        // than "SALES_EU.db". Nested ones are relative paths using the platform's separator.
        Assert.Equal(expected.Replace('/', Path.DirectorySeparatorChar).Split('|'), preview.Databases);
        Assert.Contains(message, preview.Message);
    }

    [Fact]
    public async Task Server_listings_leave_out_templates_and_system_schemas_and_a_bad_regex_is_a_message()
    {
        var postgres = new DatabaseServer { Name = "pg", ServerType = DatabaseServerType.POSTGRESQL, ConnectionString = RunningHosts.Get(RunningHosts.POSTGRESQL) };
        var mariadb = new DatabaseServer { Name = "maria", ServerType = DatabaseServerType.MARIADB, ConnectionString = RunningHosts.Get(RunningHosts.MARIADB) };

        // The upper-case pattern matches the lowercase calsavo_ names. "template." would match
        // PostgreSQL's template databases, yet they are left out of the listing before the filter
        // applies.
        var preview = await _checks.PreviewListAsync(new DatabaseList { Name = "all", Server = "pg", Type = DatabaseList.FilterType.Regex, Filter = "^(CALSAVO_.|template.)$" }, postgres);
        Assert.Equal(["calsavo_a", "calsavo_b"], preview.Databases);

        // Returns the databases together with an error text, which is null when the listing
        // succeeded.
        var (databases, error) = await _checks.GetDatabasesAsync(mariadb);
        Assert.Null(error);
        Assert.Contains("calsavo_b", databases);
        Assert.DoesNotContain("information_schema", databases);

        // An unbalanced "(" is not a valid regex. The preview reports this as a failure message
        // rather than throwing.
        var broken = await _checks.PreviewListAsync(new DatabaseList { Name = "broken", Server = "pg", Type = DatabaseList.FilterType.Regex, Filter = "(" }, postgres);
        Assert.False(broken.Succeeded);
        Assert.Contains("not a valid regex", broken.Message);
    }
}
