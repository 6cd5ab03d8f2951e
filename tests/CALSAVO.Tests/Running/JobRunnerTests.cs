/*
 * Runs whole jobs end to end through JobRunner. Each test writes servers, database lists and a job
 * into a temporary workspace through the configuration store and seeds a table in SQLite files or
 * on the running servers. It then checks the merged table, the per-database results and the files
 * delivered to the workspace's output folder. The constructor points the license file and config
 * home into the temporary folder using environment variables. The random table name keeps runs on
 * the shared servers apart. Dispose drops that table on every server seeded through Seed, then
 * disposes the environment helper and deletes the folder.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Text.Json;
using CALSAVO.Core;
using CALSAVO.Core.Extensions;
using CALSAVO.Core.Models;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Plugins;
using CALSAVO.Core.Secrets;
using CALSAVO.Core.Services;
using CALSAVO.Core.Services.DatabaseServices;
using CALSAVO.Core.Targets;
using CALSAVO.Licensing;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using MySqlConnector;
using Npgsql;
using static CALSAVO.Core.Models.Configuration.DatabaseServer;

namespace CALSAVO.Tests.Running;

/// <summary>
/// Environment variables are process-wide, and xUnit does not run test classes of one collection in
/// parallel with each other.
/// </summary>
[Collection("Environment")]
public class JobRunnerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("calsavo-running-").FullName;
    private readonly EnvironmentVariables _environment = new();
    /// <summary>
    /// "run_" plus ten hex characters from a new Guid gives each test instance its own table name
    /// on the shared servers.
    /// </summary>
    private readonly string _table = "run_" + Guid.NewGuid().ToString("N")[..10];
    /// <summary>
    /// Factories rather than open connections are kept, so Dispose can open a fresh connection to
    /// drop the table.
    /// </summary>
    private readonly List<Func<DbConnection>> _seeded = [];
    private readonly string _workspace;
    private readonly CalsavoSession _session;
    private readonly IConfigurationStore _store;

    public JobRunnerTests()
    {
        // Set before the session is built and initialized, so the license state and the XDG config
        // home resolve inside the temporary folder.
        _environment.Set("CALSAVO_LICENSE_FILE", Path.Combine(_folder, "license.json"));
        _environment.Set("XDG_CONFIG_HOME", Path.Combine(_folder, "config"));
        _workspace = Path.Combine(_folder, "workspace");
        _session = new CalsavoSession(new CalsavoContext { WorkingDirectory = _workspace });
        _store = _session.Configuration;
        // The Job helper writes into the workspace's queries folder without creating it, so
        // initialization has to come first.
        _store.Init();
    }

    public void Dispose()
    {
        // Only server tables registered through Seed are dropped here; the SQLite files disappear
        // with the folder.
        foreach (var connect in _seeded)
        {
            using var connection = connect();
            connection.Open();
            RunningHosts.Execute(connection, $"DROP TABLE IF EXISTS {_table}");
        }
        _environment.Dispose();
        Directory.Delete(_folder, true);
    }

    private string Files => Path.Combine(_folder, "files");
    private string[] Delivered => Directory.GetFiles(Path.Combine(_workspace, "output"));

    private void Sqlite(string file, params string[] names)
    {
        var path = Path.Combine(Files, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // With no names given, the table is created empty, which is how bad.db is prepared.
        RunningHosts.Seed(new SqliteConnection($"Data Source={path};Pooling=False"), _table, names);
    }

    private void Seed(Func<DbConnection> connect, params string[] names)
    {
        // Registered before seeding, so Dispose still drops the table if seeding fails partway.
        _seeded.Add(connect);
        RunningHosts.Seed(connect(), _table, names);
    }

    private void Server(string name, DatabaseServerType type, string connectionString)
        => _store.AddOrUpdateDatabaseServer(new DatabaseServer { Name = name, ServerType = type, ConnectionString = connectionString });

    private void List(string name, string server, DatabaseList.FilterType type, string filter)
        => _store.AddOrUpdateDatabaseList(new DatabaseList { Name = name, Server = server, Type = type, Filter = filter });

    private Job Job(string name, string[] lists, string[] targets, string? sql = null, params string[] outputs)
    {
        // The query file is named after the job, and QueryFilePath holds just the file name.
        // Without sql, it selects id and name from this test's table in id order.
        File.WriteAllText(Path.Combine(_workspace, "queries", name + ".sql"), sql ?? $"SELECT id, name FROM {_table} ORDER BY id");
        _store.AddOrUpdateJob(new Job
        {
            Name = name, QueryFilePath = name + ".sql", DatabaseListNames = [.. lists], Targets = [.. targets], Outputs = [.. outputs]
        });
        // The job is read back from the store rather than returning the object built above.
        return _store.GetJob(name);
    }

    private static LicenseService License(TimeProvider? time = null) => new(new LicenseOptions { MachineId = "test-machine" }, new HttpClient(), time);

    /// <summary>
    /// One SecretResolver and one PluginCatalog are shared by the service router, the delivery
    /// service and the runner.
    /// </summary>
    private JobRunner Runner(LicenseService? license = null)
    {
        var secrets = new SecretResolver();
        var plugins = new PluginCatalog();
        return new JobRunner(_session, new DatabaseServiceRouter(secrets), new TargetDeliveryService(secrets, plugins), plugins, license ?? License());
    }

    /// <summary>
    /// Calls the callback synchronously on the reporting thread. Progress&lt;T&gt; would post to a
    /// captured context instead, so a report could still be pending when the test checks it.
    /// </summary>
    private sealed class Reporter(Action<JobProgress> report) : IProgress<JobProgress>
    {
        public void Report(JobProgress value) => report(value);
    }

    [Fact]
    public async Task A_job_over_sqlite_files_postgresql_and_mariadb_gives_one_merged_table_and_every_output()
    {
        Sqlite("one.db", "ann", "bob");
        Sqlite("two.sqlite3", "cid");
        File.WriteAllText(Path.Combine(Files, "notes.txt"), "not a database");
        // calsavo_a is set just for seeding; the database is cleared again before the server entry
        // is saved.
        var postgres = new NpgsqlConnectionStringBuilder(RunningHosts.Get(RunningHosts.POSTGRESQL)) { Database = "calsavo_a" };
        var seed = postgres.ConnectionString;
        Seed(() => new NpgsqlConnection(seed), "dan");
        var mariadb = RunningHosts.Get(RunningHosts.MARIADB);
        Seed(() => new MySqlConnection(new MySqlConnectionStringBuilder(mariadb) { Database = "calsavo_b" }.ConnectionString), "eve", "fay");

        // The password comes from a secret, resolved when connecting
        _environment.Set("CALSAVO_SECRET_PG_REPORT", postgres.Password);
        // The server entry refers to {secret:pg-report}, and the run succeeds with the password
        // only in CALSAVO_SECRET_PG_REPORT, so that reference resolves to this variable.
        postgres.Password = null;
        postgres.Database = null;
        Server("files", DatabaseServerType.SQLITE_FOLDER, Files);
        Server("pg", DatabaseServerType.POSTGRESQL, postgres.ConnectionString + ";Password={secret:pg-report}");
        Server("maria", DatabaseServerType.MARIADB, mariadb);
        // The regex "." matches any database name, so both SQLite files are used and notes.txt is
        // not.
        List("files", "files", DatabaseList.FilterType.Regex, ".");
        List("pg-a", "pg", DatabaseList.FilterType.ExactMatch, "calsavo_a");
        // The upper-case filter still selects calsavo_b, so exact matching ignores case.
        List("maria-b", "maria", DatabaseList.FilterType.ExactMatch, "CALSAVO_B");
        var job = Job("report", ["files", "pg-a", "maria-b"], ["output"], null, "CSV", "JSON", "HTML", "Excel");

        // This test resolves the runner from the container built by AddCalsavoCore rather than the
        // Runner helper. The working directory is set on the resolved context before JobRunner is
        // requested.
        using var services = new ServiceCollection().AddCalsavoCore().BuildServiceProvider();
        services.GetRequiredService<CalsavoContext>().WorkingDirectory = _workspace;
        // On Unix, .NET takes its temp path from TMPDIR. Pointing it at an empty folder lets the
        // assertion further down prove that no temporary output stays behind.
        _environment.Set("TMPDIR", Directory.CreateDirectory(Path.Combine(_folder, "temp")).FullName);
        // KeepData makes the merged table available as result.Data for the checks below.
        var result = await services.GetRequiredService<JobRunner>().RunAsync(job, new JobRunOptions { KeepData = true });

        Assert.True(result.Succeeded, string.Join("; ", result.DatabaseResults.Select(r => r.Exception?.Message)
            .Concat(result.FailedOutputs).Concat(result.TargetResults.Select(t => t.Message))));
        // The runner puts _Server and _Database in front of the query's own columns.
        Assert.Equal(["_Server", "_Database", "id", "name"], result.Data!.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        // Rows follow the job's list order, then the database order within a list, then the
        // query's id order.
        Assert.Equal(["files/one.db/ann", "files/one.db/bob", "files/two.sqlite3/cid", "pg/calsavo_a/dan", "maria/calsavo_b/eve", "maria/calsavo_b/fay"],
            result.Data.Rows.Cast<DataRow>().Select(r => $"{r["_Server"]}/{r["_Database"]}/{r["name"]}"));
        Assert.Equal(6, result.TotalRows);

        // The files shown are the ones delivered to the workspace's output folder; nothing stays in the temp folder
        var files = result.OutputFiles.ToDictionary(f => Path.GetExtension(f));
        // One file per requested output, in the same order; the Excel output gets the .xlsx
        // extension.
        Assert.Equal([".csv", ".json", ".html", ".xlsx"], files.Keys);
        Assert.All(files.Values, f => Assert.StartsWith("report_", Path.GetFileName(f)));
        Assert.True(Assert.Single(result.TargetResults).Succeeded);
        // Comparing against the files actually in the output folder shows that OutputFiles names
        // the delivered copies.
        Assert.Equal(Delivered.Order(), files.Values.Order());
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_folder, "temp")));

        var csv = File.ReadAllLines(files[".csv"]);
        Assert.Equal(["_Server,_Database,id,name", "files,one.db,1,ann"], csv[..2]);
        // One header line and six data rows make seven lines.
        Assert.Equal(7, csv.Length);

        using var json = JsonDocument.Parse(File.ReadAllBytes(files[".json"]));
        Assert.Equal(6, json.RootElement.GetArrayLength());
        Assert.Equal("calsavo_a", json.RootElement[3].GetProperty("_Database").GetString());
        // Index 3 is the first PostgreSQL row, dan. Its id is 1 because each seeded table numbers
        // its rows from 1.
        Assert.Equal(1, json.RootElement[3].GetProperty("id").GetInt32());

        var html = File.ReadAllText(files[".html"]);
        Assert.Contains("<th>_Server</th><th>_Database</th><th>id</th><th>name</th>", html);
        Assert.Contains("<td>maria</td><td>calsavo_b</td><td>2</td><td>fay</td>", html);

        using var workbook = new XLWorkbook(files[".xlsx"]);
        var sheet = workbook.Worksheets.Single();
        Assert.Equal("_Database", sheet.Cell(1, 2).GetString());
        // Row 7 is the header row plus the sixth data row, fay. Column 4 is name, and column 3
        // holds id as a number.
        Assert.Equal("fay", sheet.Cell(7, 4).GetString());
        Assert.Equal(2, sheet.Cell(7, 3).GetDouble());
    }

    [Fact]
    public async Task A_failing_database_or_server_is_reported_while_the_others_succeed()
    {
        Sqlite("good.db", "ann");
        // bad.db is seeded with no rows, then its table is dropped, so the query against it fails
        // with "no such table".
        Sqlite("bad.db");
        using (var bad = new SqliteConnection($"Data Source={Path.Combine(Files, "bad.db")};Pooling=False"))
        {
            bad.Open();
            RunningHosts.Execute(bad, $"DROP TABLE {_table}");
        }
        Server("files", DatabaseServerType.SQLITE_FOLDER, Files);
        // The server listens on a closed port, so its list fails while databases are being found.
        // That gives one failed result carrying the server name.
        Server("down", DatabaseServerType.POSTGRESQL, $"Host=127.0.0.1;Port={RunningHosts.ClosedPort()};Username=x;Password=x;Timeout=5");
        List("files", "files", DatabaseList.FilterType.Regex, ".");
        List("down", "down", DatabaseList.FilterType.Regex, ".");

        var result = await Runner().RunAsync(Job("partly", ["files", "down"], ["output"], null, "CSV"), new JobRunOptions { KeepData = true });

        Assert.False(result.Succeeded);
        // Two failures: bad.db and the unreachable server.
        Assert.Equal(2, result.FailedCount);
        Assert.Contains("no such table", result.DatabaseResults.Single(r => r.DatabaseName == "bad.db").Exception!.Message);
        Assert.NotNull(result.DatabaseResults.Single(r => r.ServerName == "down").Exception);
        Assert.Equal(1, result.DatabaseResults.Single(r => r.DatabaseName == "good.db").RowCount);
        Assert.Equal("good.db", Assert.Single(result.Data!.Rows.Cast<DataRow>())["_Database"]);
        // The good row is still delivered as a single CSV.
        Assert.Single(Delivered);
    }

    [Fact]
    public async Task A_sqlite_column_whose_values_differ_in_type_keeps_each_value()
    {
        Sqlite("one.db", "ann", "bob");
        Server("files", DatabaseServerType.SQLITE_FOLDER, Files);
        List("files", "files", DatabaseList.FilterType.Regex, ".");
        // In SQLite, values in one column can differ in type. The CASE gives integer 10 for id 1
        // and the real 9.99 for id 2.
        var job = Job("prices", ["files"], ["output"], $"SELECT CASE id WHEN 1 THEN 10 ELSE 9.99 END AS price FROM {_table} ORDER BY id", "CSV");

        var result = await Runner().RunAsync(job, new JobRunOptions { KeepData = true });

        // The first row is an integer; 9.99 must not become 10
        Assert.Equal(new object[] { 10L, 9.99 }, result.Data!.Rows.Cast<DataRow>().Select(r => r["price"]));
    }

    [Fact]
    public async Task Postgresql_dates_and_times_are_written_as_iso_text_and_excel_date_and_time_cells()
    {
        Server("pg", DatabaseServerType.POSTGRESQL, RunningHosts.Get(RunningHosts.POSTGRESQL));
        List("pg", "pg", DatabaseList.FilterType.ExactMatch, "calsavo_a");
        // The constant query does not touch the seeded table, so calsavo_a needs no seeding. The
        // second time carries half a second.
        var job = Job("dates", ["pg"], ["output"], "SELECT DATE '2026-01-05' AS d, TIME '10:30:45' AS t, TIME '10:30:45.5' AS f", "CSV", "Excel");

        var result = await Runner().RunAsync(job, new JobRunOptions());

        Assert.Equal("pg,calsavo_a,2026-01-05,10:30:45,10:30:45.5", File.ReadAllLines(result.OutputFiles.Single(f => f.EndsWith(".csv")))[1]);
        using var workbook = new XLWorkbook(result.OutputFiles.Single(f => f.EndsWith(".xlsx")));
        var row = workbook.Worksheets.Single().Row(2);
        Assert.Equal(new DateTime(2026, 1, 5), row.Cell(3).GetDateTime());
        // The Excel cells hold a real date and a time of day, not text.
        Assert.Equal(new TimeSpan(10, 30, 45), row.Cell(4).GetTimeSpan());
    }

    [Fact]
    public async Task A_postgresql_void_column_gives_empty_values()
    {
        Server("pg", DatabaseServerType.POSTGRESQL, RunningHosts.Get(RunningHosts.POSTGRESQL));
        List("pg", "pg", DatabaseList.FilterType.ExactMatch, "calsavo_a");

        // pg_sleep returns void, a PostgreSQL type with no value, alongside an ordinary integer
        // column.
        var result = await Runner().RunAsync(Job("void", ["pg"], ["output"], "SELECT pg_sleep(0) AS s, 1 AS x", "CSV"), new JobRunOptions { KeepData = true });

        Assert.True(result.Succeeded, result.DatabaseResults.Single().Exception?.Message);
        var row = Assert.Single(result.Data!.Rows.Cast<DataRow>());
        Assert.Equal(DBNull.Value, row["s"]);
        // The integer column keeps its Int32 value next to the empty void column.
        Assert.Equal(1, row["x"]);
    }

    [Fact]
    public async Task A_sqlite_folder_leaves_out_files_that_are_not_sqlite_databases()
    {
        Sqlite("one.db", "ann");
        // A .db file holding text is expected to be left out of the run, not reported as a failed
        // database.
        File.WriteAllText(Path.Combine(Files, "Thumbs.db"), "not a database");
        Server("files", DatabaseServerType.SQLITE_FOLDER, Files);
        List("files", "files", DatabaseList.FilterType.Regex, ".");

        var result = await Runner().RunAsync(Job("thumbs", ["files"], ["output"], null, "CSV"), new JobRunOptions());

        Assert.True(result.Succeeded);
        Assert.Equal("one.db", Assert.Single(result.DatabaseResults).DatabaseName);
    }

    [Fact]
    public async Task Cancelling_stops_the_run_in_the_running_query()
    {
        Server("pg", DatabaseServerType.POSTGRESQL, RunningHosts.Get(RunningHosts.POSTGRESQL));
        // Two databases match. With MaxDegreeOfParallelism 1 they run one after the other, so the
        // second never starts if cancellation lands during the first.
        List("pg", "pg", DatabaseList.FilterType.Regex, "^calsavo_[ab]$");
        var job = Job("slow", ["pg"], ["output"], "SELECT pg_sleep(60)", "CSV");
        using var cancel = new CancellationTokenSource();
        var started = 0;
        var progress = new Reporter(p =>
        {
            // The increment is atomic in case reports arrive from several threads. The first
            // DatabaseStarting report schedules cancellation 300 ms later.
            if (p.Stage == JobProgressStage.DatabaseStarting && Interlocked.Increment(ref started) == 1) cancel.CancelAfter(300);
        });

        var watch = Stopwatch.StartNew();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => Runner().RunAsync(job, new JobRunOptions { MaxDegreeOfParallelism = 1 }, progress, cancel.Token));

        // Twenty seconds is far below the 60-second sleep, so the running query itself was
        // interrupted rather than left to finish.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), $"The run took {watch.Elapsed}");
        Assert.Equal(1, started);
        // A cancelled run delivers nothing.
        Assert.Empty(Delivered);
    }

    [Fact]
    public async Task An_ended_evaluation_refuses_the_run()
    {
        Sqlite("one.db", "ann");
        Server("files", DatabaseServerType.SQLITE_FOLDER, Files);
        List("files", "files", DatabaseList.FilterType.Regex, ".");
        var job = Job("daily", ["files"], ["output"], null, "CSV");
        // The runner and its license service share this clock, so advancing it ends the evaluation
        // for the next run.
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var runner = Runner(License(time));

        Assert.True((await runner.RunAsync(job, new JobRunOptions())).Succeeded);
        time.Advance(TimeSpan.FromDays(15));

        var refused = await Assert.ThrowsAsync<LicenseException>(() => runner.RunAsync(job, new JobRunOptions()));
        Assert.Equal("not_allowed", refused.Code);
        // The single file comes from the first run; the refused run delivered none.
        Assert.Single(Delivered);
    }

    [Fact]
    public async Task Without_targets_or_after_a_discarding_review_nothing_is_delivered()
    {
        Sqlite("one.db", "ann");
        Server("files", DatabaseServerType.SQLITE_FOLDER, Files);
        List("files", "files", DatabaseList.FilterType.Regex, ".");
        var screenJob = Job("screen", ["files"], [], null, "CSV");
        var runner = Runner();

        // A job without targets is refused unless AllowJobsWithoutTargets is set. With it set, the
        // run is screen-only and produces no files.
        await Assert.ThrowsAsync<InvalidOperationException>(() => runner.RunAsync(screenJob, new JobRunOptions()));
        var screen = await runner.RunAsync(screenJob, new JobRunOptions { AllowJobsWithoutTargets = true });
        Assert.True(screen.ScreenOnly);
        Assert.Empty(screen.TargetResults);
        Assert.Empty(screen.OutputFiles);

        var reviewed = -1;
        var discarded = await runner.RunAsync(Job("review", ["files"], ["output"], null, "CSV"), new JobRunOptions
        {
            ReviewBeforeDelivery = (table, _) =>
            {
                reviewed = table.Rows.Count;
                return Task.FromResult(false);
            }
        });
        Assert.Equal(1, reviewed);
        Assert.True(discarded.DeliveryDiscarded);
        Assert.Empty(discarded.TargetResults);
        Assert.Empty(discarded.OutputFiles);
        // The output folder stays empty: neither the screen-only job nor the discarded review
        // wrote to it.
        Assert.Empty(Delivered);
    }
}
