/*
 * Integration tests that build the agent through Program.Build on a temporary workspace holding
 * two SQLite databases, swapping in a FakeTimeProvider and an in-memory log sink. Each test adds
 * jobs to the configuration store, starts the host, advances the fake clock and then waits for log
 * lines, because the log is the only signal that the scheduler acted. The tests belong to the
 * "Environment" collection, so xUnit does not run them in parallel with others in that collection
 * while they change process environment variables. Dispose stops any host still running before
 * deleting the folder.
 */
using System.Collections.Concurrent;
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Time.Testing;

namespace CALSAVO.Agent.Tests;

/// <summary>The agent as Program builds it, on a workspace of SQLite databases, with a fake clock.</summary>
[Collection("Environment")]
public class JobSchedulerServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own temporary folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("calsavo-agent-").FullName;
    private readonly EnvironmentVariables _environment = new();
    /// <summary>
    /// The fake clock starts on a whole minute, which the tests rely on when advancing by one
    /// minute to reach the next "* * * * *" run.
    /// </summary>
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2026, 1, 5, 8, 0, 0, TimeSpan.Zero));
    private readonly LogSink _log = new();
    private readonly string _workspace;
    private readonly IConfigurationStore _store;
    private IHost? _host;

    public JobSchedulerServiceTests()
    {
        // The license file and XDG config location are pointed into the temporary folder;
        // _environment is disposed in Dispose.
        _environment.Set("CALSAVO_LICENSE_FILE", Path.Combine(_folder, "license.json"));
        _environment.Set("XDG_CONFIG_HOME", Path.Combine(_folder, "config"));
        _workspace = Path.Combine(_folder, "workspace");
        _store = new CalsavoSession(new CalsavoContext { WorkingDirectory = _workspace }).Configuration;
        // Init runs before any server, list or job is added to the store.
        _store.Init();

        var databases = Path.Combine(_folder, "databases");
        Directory.CreateDirectory(databases);
        foreach (var name in new[] { "north", "south" })
        {
            // Pooling=False makes Dispose really close the file, so Directory.Delete can remove
            // the databases later.
            using var connection = new SqliteConnection($"Data Source={Path.Combine(databases, name + ".db")};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            // Each database holds two rows, so one job run reads from two databases.
            command.CommandText = "CREATE TABLE sales (amount INTEGER); INSERT INTO sales VALUES (1), (2);";
            command.ExecuteNonQuery();
        }
        _store.AddOrUpdateDatabaseServer(new DatabaseServer
        {
            Name = "shops", ServerType = DatabaseServer.DatabaseServerType.SQLITE_FOLDER, ConnectionString = databases
        });
        // The ".*" regex selects both database files, which is where the "2 database(s)" count
        // asserted below comes from.
        _store.AddOrUpdateDatabaseList(new DatabaseList { Name = "all", Server = "shops", Type = DatabaseList.FilterType.Regex, Filter = ".*" });
        Directory.CreateDirectory(Path.Combine(_workspace, "queries"));
        File.WriteAllText(Path.Combine(_workspace, "queries", "sales.sql"), "SELECT amount FROM sales");
    }

    public void Dispose()
    {
        // StopAsync leaves _host null, so a test that already stopped its host is not stopped
        // twice here.
        _host?.StopAsync().GetAwaiter().GetResult();
        _host?.Dispose();
        _environment.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// All jobs share the query, database list, CSV output and "output" target; only the name and
    /// schedule differ.
    /// </summary>
    private void AddJob(string name, string schedule) => _store.AddOrUpdateJob(new Job
    {
        Name = name,
        QueryFilePath = "queries/sales.sql",
        DatabaseListNames = ["all"],
        Outputs = ["CSV"],
        Targets = ["output"],
        Schedule = schedule
    });

    private async Task StartAsync()
    {
        // Program.Build must return 0. The callback adds the fake clock and the log sink as
        // services.
        Assert.Equal(0, Program.Build(["--workspace", _workspace], out _host, services =>
        {
            services.AddSingleton<TimeProvider>(_time);
            services.AddSingleton<ILoggerProvider>(_log);
        }));
        await _host!.StartAsync();
        // Waiting for Every's next-run line ensures the scheduler has armed its timer before any
        // test advances the clock.
        await _log.WaitFor("Job Every next run at", 1);
    }

    private async Task StopAsync()
    {
        await _host!.StopAsync();
        _host.Dispose();
        _host = null;
    }

    [Fact]
    public async Task JobScheduledEveryMinuteRunsOncePerDueTime()
    {
        AddJob("Every", "* * * * *");
        await StartAsync();

        // WaitFor counts cumulatively, so the second pass waits for the second "finished" line.
        for (var run = 1; run <= 2; run++)
        {
            _time.Advance(TimeSpan.FromMinutes(1));
            await _log.WaitFor("Job Every finished", run);
        }
        await StopAsync();

        Assert.Equal(2, _log.Count("Job Every started"));
        // Each run must read from both databases with no database or target failures.
        Assert.Equal(2, _log.Count("rows from 2 database(s), 0 failed, 0 target(s) failed"));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(_workspace, "output")));
    }

    [Fact]
    public async Task JobAddedToTheWorkspaceIsPickedUpAtTheNextRefresh()
    {
        AddJob("Every", "* * * * *");
        await StartAsync();

        AddJob("Added", "* * * * *");
        // Half a minute must be enough for the workspace to be reread and Added scheduled, before
        // the next minute boundary is reached.
        _time.Advance(TimeSpan.FromSeconds(30));
        await _log.WaitFor("Job Added scheduled", 1);

        _time.Advance(TimeSpan.FromSeconds(30));
        await _log.WaitFor("Job Added finished", 1);
    }

    [Fact]
    public async Task InvalidScheduleIsNotRunAndLoggedOnce()
    {
        AddJob("Every", "* * * * *");
        // This schedule cannot be parsed, so the job must be reported and never started.
        AddJob("Bad", "every minute please");
        await StartAsync();

        _time.Advance(TimeSpan.FromMinutes(1));
        await _log.WaitFor("Job Every finished", 1);
        await StopAsync();

        // The "not scheduled" message must appear exactly once even after a minute has passed.
        Assert.Equal(1, _log.Count("Job Bad is not scheduled"));
        Assert.Equal(0, _log.Count("Job Bad started"));
    }

    private sealed class LogSink : ILoggerProvider, ILogger
    {
        private readonly ConcurrentQueue<string> _lines = new();

        /// <summary>
        /// Messages are matched by substring, and every matching line counts.
        /// </summary>
        public int Count(string text) => _lines.Count(l => l.Contains(text));

        public async Task WaitFor(string text, int count)
        {
            // Polls every 20 ms and fails once 30 000 ms of delay have accumulated, printing the
            // whole log in the failure message.
            for (var waited = 0; Count(text) < count; waited += 20)
            {
                Assert.True(waited < 30_000, $"No {count} × \"{text}\" in the log:\n{string.Join("\n", _lines)}");
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// The same instance serves every category, so all log output collects in one queue.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Every level is enabled so that no scheduler message is filtered out before WaitFor can
        /// see it.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) => _lines.Enqueue(formatter(state, exception));
        public void Dispose() { }
    }
}
