/*
 * Runs the calsavo command line in-process through Program.Main against a temporary workspace and
 * checks exit codes and console text. The constructor gives each test its own temp root and points
 * the license file and settings folder into it through environment variables; Dispose restores the
 * working directory, the console and the environment, then deletes the root. Run prepends
 * --workspace, installs a shared TestConsole and returns only the text written during that call.
 * Workspace and Job build the SQLite files, server, list and job most tests start from, and both
 * need init to have run first.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using CALSAVO.CLI;
using Microsoft.Data.Sqlite;
using Spectre.Console;
using Spectre.Console.Testing;

namespace CALSAVO.Cli.Tests;

/// <summary>
/// Tests in this collection never run in parallel, because each one changes process-wide
/// environment variables and the global AnsiConsole.Console.
/// </summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection;

/// <summary>
/// Each test runs calsavo through Program.Main (its services, TypeRegistrar and Program.ConfigureCommands)
/// with --workspace pointing at a temporary workspace, its own license file (evaluation) and settings folder.
/// </summary>
[Collection("Environment")]
public sealed class CliTests : IDisposable
{
    /// <summary>
    /// Every environment change in these tests goes through this object, which Dispose disposes
    /// before the temp root is deleted.
    /// </summary>
    private readonly EnvironmentVariables _environment = new();
    /// <summary>
    /// Captured at construction so Dispose can put the working directory back if a run changes it.
    /// </summary>
    private readonly string _directory = Environment.CurrentDirectory;
    /// <summary>
    /// The real console, restored in Dispose because Run replaces the global AnsiConsole.Console.
    /// </summary>
    private readonly IAnsiConsole _console = AnsiConsole.Console;
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets a fresh folder holding ws,
    /// license.json, config and any folders the test adds; Dispose deletes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("calsavo-cli-").FullName;
    /// <summary>
    /// Workspace path passed to every Run; init fills this folder, which the constructor has
    /// already created.
    /// </summary>
    private string Ws => Path.Combine(_root, "ws");

    public CliTests()
    {
        // Created up front so the workspace folder exists even for tests that never run init.
        Directory.CreateDirectory(Ws);
        // Points the license file at a path inside the temp root, so each test starts with no
        // license and status reports Evaluation.
        _environment.Set("CALSAVO_LICENSE_FILE", Path.Combine(_root, "license.json"));
        // Settings go under the temp root instead of the user's own config folder.
        _environment.Set("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
        _environment.Set("DBUS_SESSION_BUS_ADDRESS", null); // no credential store: the same answers everywhere
    }

    public void Dispose()
    {
        // Global state is restored before the folder is deleted, so nothing is left pointing into
        // the deleted root.
        Environment.CurrentDirectory = _directory;
        AnsiConsole.Console = _console;
        _environment.Dispose();
        Directory.Delete(_root, true);
    }

    // One console for all runs: Spectre.Console.Cli keeps the console it first wrote an error to
    private static readonly TestConsole CONSOLE = new TestConsole().Width(300);

    /// <summary>
    /// Runs one command in-process and returns its exit code with only this run's text. The shared
    /// console's output length is taken before the run and the output is sliced from there: if
    /// Output already holds 500 characters, Output[500..] is what this command printed.
    /// </summary>
    private (int Code, string Output) Run(params string[] args)
    {
        // Set again on every call because the previous test's Dispose put the real console back.
        AnsiConsole.Console = CONSOLE;
        int start = CONSOLE.Output.Length;
        // --workspace goes first so every command resolves its files against Ws; the caller's
        // arguments follow unchanged.
        int code = Program.Main(["--workspace", Ws, .. args]);
        return (code, CONSOLE.Output[start..]);
    }

    /// <summary>A workspace with SQLite files App1.db, App2.db, Other.db in dbs/, server "lite" and list "apps" (App*.db).</summary>
    private void Workspace(bool list = true)
    {
        // Init must succeed first: the server and list commands below need an existing workspace,
        // and a missing one is refused with exit code 1.
        Assert.Equal(0, Run("init").Code);
        Directory.CreateDirectory(Path.Combine(Ws, "dbs"));
        foreach (var name in new[] { "App1", "App2", "Other" })
        {
            // With Pooling=False, disposing the connection closes the file, so no pooled handle
            // keeps the .db open when Dispose deletes the root.
            using var connection = new SqliteConnection($"Data Source={Path.Combine(Ws, "dbs", name + ".db")};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            // Each file gets one row whose name is the file's base name, so query output shows
            // which database a row came from, as the run test does with App2.
            command.CommandText = "CREATE TABLE t (id INTEGER, name TEXT); INSERT INTO t VALUES (1, $name);";
            command.Parameters.AddWithValue("$name", name);
            command.ExecuteNonQuery();
        }
        // The SQLITE_FOLDER server's connection string is the folder itself; its databases are the
        // three .db files, which test server reports as 3 online.
        Assert.Equal(0, Run("add", "server", "lite", "--server-type", "SQLITE_FOLDER", "--connection-string", Path.Combine(Ws, "dbs"), "--description", "files").Code);
        // list: false leaves the server without a list, for tests that add or delete their own.
        if (list)
            Assert.Equal(0, Run("add", "list", "apps", "--server", "lite", "--filter-type", "Regex", "--filter", @"^App[0-9]+\.db$", "--description", "apps").Code);
    }

    /// <summary>
    /// Adds a job that runs queries/q.sql on list apps and writes CSV named Result to target
    /// output; Workspace must run first for the list and the queries folder.
    /// </summary>
    private void Job(string name)
    {
        // Relies on init having created the queries folder; WriteAllText throws if it is missing.
        File.WriteAllText(Path.Combine(Ws, "queries", "q.sql"), "SELECT id, name FROM t");
        // The description contains square brackets, and later checks expect them to appear
        // verbatim in the list jobs output.
        Assert.Equal(0, Run("add", "job", name, "-q", "queries/q.sql", "-l", "apps", "-o", "Result", "--outputs", "CSV",
            "--targets", "output", "-d", "a [job]", "-s", "none").Code);
    }

    [Theory]
    [InlineData(new string[0], "calsavo add server")]
    [InlineData(new[] { "help" }, "Getting started")]
    [InlineData(new[] { "version" }, "Version:")]
    public void Overview_help_and_version_print(string[] args, string expected)
    {
        var (code, output) = Run(args);
        Assert.Equal(0, code);
        Assert.Contains(expected, output);
    }

    [Fact]
    public void Init_makes_a_workspace_and_a_missing_workspace_is_refused()
    {
        Assert.Equal(0, Run("init").Code);
        Assert.True(CALSAVO.Core.Workspaces.Workspace.IsWorkspace(Ws));

        int start = CONSOLE.Output.Length;
        // Calls Program.Main directly instead of Run so that --workspace points at a folder that
        // was never created; the command exits 1.
        Assert.Equal(1, Program.Main(["--workspace", Path.Combine(_root, "missing"), "list", "servers"]));
        // The output is sliced from the length taken just before the call, the same way Run does
        // it.
        Assert.Contains("does not exist", CONSOLE.Output[start..]);
    }

    [Fact]
    public void Servers_are_added_edited_listed_and_deleted()
    {
        Workspace(list: false);
        // ORACLE is rejected as a server type, and the failed add leaves no x.yaml in servers, as
        // checked below.
        var bad = Run("add", "server", "x", "--server-type", "ORACLE", "--connection-string", "x", "--description", "x");
        Assert.NotEqual(0, bad.Code);
        Assert.Contains("Invalid server type", bad.Output);

        // Brackets in the description must survive into the list servers output.
        Assert.Equal(0, Run("edit", "server", "lite", "--description", "local [sqlite]").Code);
        var listed = Run("list", "servers");
        Assert.Equal(0, listed.Code);
        Assert.Contains("local [sqlite]", listed.Output);
        Assert.DoesNotContain("x.yaml", Directory.GetFiles(Path.Combine(Ws, "servers")).Select(Path.GetFileName));

        Assert.Equal(0, Run("delete", "server", "lite").Code);
        // Deleting a server that is already gone exits 1.
        Assert.Equal(1, Run("delete", "server", "lite").Code);
        Assert.Contains("No servers found", Run("list", "servers").Output);
    }

    [Fact]
    public void Lists_with_a_regex_are_added_edited_listed_and_deleted()
    {
        Workspace();
        var listed = Run("list", "lists");
        Assert.Equal(0, listed.Code);
        Assert.Contains(@"^App[0-9]+\.db$", listed.Output);

        // ExactMatch takes a comma-separated filter, which is stored and listed exactly as given.
        Assert.Equal(0, Run("edit", "list", "apps", "--filter", "App1.db,Other.db", "--filter-type", "ExactMatch").Code);
        Assert.Contains("App1.db,Other.db", Run("list", "lists").Output);
        // A list naming an unknown server is refused with exit code 1.
        Assert.Equal(1, Run("add", "list", "x", "--server", "nope", "--filter-type", "Regex", "--filter", "a", "--description", "x").Code);

        Assert.Equal(0, Run("delete", "list", "apps").Code);
        Assert.Contains("No database lists found", Run("list", "lists").Output);
    }

    [Fact]
    public void Jobs_are_added_edited_listed_and_deleted()
    {
        Workspace();
        Job("report");
        // --outputs replaces the job's outputs; list jobs shows them separated by a comma and a
        // space.
        Assert.Equal(0, Run("edit", "job", "report", "--outputs", "JSON,Excel").Code);
        var listed = Run("list", "jobs");
        Assert.Equal(0, listed.Code);
        Assert.Contains("JSON, Excel", listed.Output);
        Assert.Contains("a [job]", listed.Output);

        // Editing an unknown job exits 1.
        Assert.Equal(1, Run("edit", "job", "nope", "--outputs", "CSV").Code);
        Assert.Equal(0, Run("delete", "job", "report").Code);
        // Deleting a job removes its YAML file from jobs.
        Assert.False(File.Exists(Path.Combine(Ws, "jobs", "report.yaml")));
    }

    [Fact]
    public void File_targets_are_added_edited_tested_and_deleted()
    {
        Workspace();
        // Folder is not a valid target type, so this add fails and prints a message.
        Assert.Contains("Invalid target type", Run("add", "target", "x", "--type", "Folder", "--directory", "x").Output);
        // The directory is relative: ../share from the workspace resolves to share under the temp
        // root, where test target writes.
        Assert.Equal(0, Run("add", "target", "share", "--type", "File", "--directory", "../share", "-d", "the share").Code);
        Assert.Equal(0, Run("edit", "target", "share", "-d", "team share").Code);
        var listed = Run("list", "targets");
        Assert.Contains("team share", listed.Output);
        // The target output is listed although this test never added it, so it comes with the
        // workspace.
        Assert.Contains("output", listed.Output);

        // Testing the target writes exactly one file into the share folder.
        Assert.Equal(0, Run("test", "target", "share").Code);
        Assert.Single(Directory.GetFiles(Path.Combine(_root, "share")));

        Assert.Equal(0, Run("delete", "target", "share").Code);
        // Once the target is deleted, testing it exits 1.
        Assert.Equal(1, Run("test", "target", "share").Code);
    }

    [Fact]
    public void Run_job_writes_shows_and_delivers_the_merged_result()
    {
        Workspace();
        Job("report");
        // --output-dir receives its own copy of the result, and the job's output target also
        // receives one; the two Single checks below confirm both.
        var (code, output) = Run("run", "job", "report", "--show", "--parallel", "2", "--output-dir", Path.Combine(_root, "out"));

        Assert.Equal(0, code);
        Assert.Contains("App2", output);
        // Two rows, one each from App1.db and App2.db; the list's regex leaves out Other.db.
        Assert.Contains("2 rows from 2 databases", output);
        // The file name starts with the job's -o name, Result.
        Assert.Single(Directory.GetFiles(Path.Combine(_root, "out"), "Result_*.csv"));
        Assert.Single(Directory.GetFiles(Path.Combine(Ws, "output"), "Result_*.csv"));

        var missing = Run("run", "job", "nope");
        Assert.Equal(1, missing.Code);
        Assert.Contains("does not exist", missing.Output);
    }

    [Fact]
    public void Run_job_review_needs_a_terminal_and_delivers_nothing_without()
    {
        Workspace();
        Job("report");
        // --review under the test console, which is not an interactive terminal, fails before
        // delivery, so the output folder stays empty.
        var (code, output) = Run("run", "job", "report", "--review");

        Assert.NotEqual(0, code);
        Assert.Contains("needs a terminal", output);
        Assert.Empty(Directory.GetFiles(Path.Combine(Ws, "output")));
    }

    [Fact]
    public void Test_server_and_list_connect()
    {
        Workspace();
        // All three .db files count as online for the server, and the list narrows them to 2 with
        // its regex.
        Assert.Contains("3 online database(s)", Run("test", "server", "lite").Output);
        var list = Run("test", "list", "apps");
        Assert.Equal(0, list.Code);
        Assert.Contains("2 of the 3 database(s)", list.Output);
        Assert.Equal(1, Run("test", "server", "nope").Code);

        // CI's loopback PostgreSQL, with the password from a secret in the environment
        var postgres = Environment.GetEnvironmentVariable("CALSAVO_TEST_POSTGRESQL");
        // Returns early when the variable is unset, so the PostgreSQL part runs only where a
        // server is provided.
        if (postgres is null) return;
        // The real password goes into CALSAVO_SECRET_CLI_PG, which matches the secret name cli-pg
        // used in the connection string below.
        _environment.Set("CALSAVO_SECRET_CLI_PG", new Npgsql.NpgsqlConnectionStringBuilder(postgres).Password);
        // The saved connection string holds only the {secret:cli-pg} placeholder instead of the
        // password.
        var withSecret = new Npgsql.NpgsqlConnectionStringBuilder(postgres) { Password = "{secret:cli-pg}" }.ConnectionString;
        Assert.Equal(0, Run("add", "server", "pg", "--server-type", "POSTGRESQL", "--connection-string", withSecret, "--description", "pg").Code);
        Assert.Contains("Connected to pg", Run("test", "server", "pg").Output);
    }

    [Fact]
    public void Browse_servers_in_a_folder_prints_add_commands()
    {
        Workspace(list: false);
        // --folder dbs is resolved against the workspace; the output suggests add commands with
        // SQLITE_FOLDER and lists the files it found.
        var (code, output) = Run("browse", "servers", "--folder", "dbs");
        Assert.Equal(0, code);
        Assert.Contains("--server-type SQLITE_FOLDER", output);
        Assert.Contains("App1.db", output);
        // A folder that does not exist exits 1.
        Assert.Equal(1, Run("browse", "servers", "--folder", "missing").Code);
    }

    [Fact]
    public void License_runs_in_evaluation_and_the_server_refuses_activation()
    {
        // With a license file path where no file exists yet, status reports Evaluation.
        var status = Run("license", "status");
        Assert.Equal(0, status.Code);
        Assert.Contains("Evaluation", status.Output);

        var script = Path.Combine(RepositoryRoot(), "stubs", "license-server", "license_server.py");
        // Starts the stub license server from the repository on port 0, so the operating system
        // picks a free port; its first stdout line carries the URL it bound to.
        using var server = Process.Start(new ProcessStartInfo("python3", [script, "--port", "0"]) { RedirectStandardOutput = true })!;
        try
        {
            var url = server.StandardOutput.ReadLine()!.Split(' ').First(w => w.StartsWith("http://"));
            _environment.Set("CALSAVO_LICENSE_SERVER", url);

            // The stub does not know this key, so activation exits 1 and status remains
            // Evaluation.
            var activate = Run("license", "activate", "CALSAVO-ABCDE-FGHJK-LMNPQ-RSTUV");
            Assert.Equal(1, activate.Code);
            Assert.Contains("not known to the license server", activate.Output);
            Assert.Contains("Evaluation", Run("license", "status").Output);
            Assert.Contains("No license is activated", Run("license", "refresh").Output);
            // Deactivating exits 1 when no license is activated.
            Assert.Equal(1, Run("license", "deactivate").Code);
        }
        finally
        {
            // Killed in finally so the python process ends even when an assertion fails.
            server.Kill();
        }
    }

    [Fact]
    public void Plugins_are_installed_listed_and_removed()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "tsv")).FullName;
        // A manifest for an output plugin named tsv with output name TSV, run by python3; the test
        // never creates tsv.py.
        File.WriteAllText(Path.Combine(folder, "plugin.json"),
            """{ "name": "tsv", "version": "0.1.0", "description": "Tab separated", "isOutput": true, "outputName": "TSV", "command": "python3", "arguments": ["tsv.py"] }""");

        Assert.Equal(1, Run("plugin", "install", folder).Code); // not confirmed
        Assert.Equal(0, Run("plugin", "install", folder, "--yes").Code);
        Assert.Contains("Tab separated", Run("plugin", "list").Output);
        Assert.Equal(0, Run("plugin", "remove", "tsv").Code);
        Assert.Equal(1, Run("plugin", "remove", "tsv").Code);
        // Removing CSV exits 1 as well.
        Assert.Equal(1, Run("plugin", "remove", "CSV").Code);
    }

    [Fact]
    public void Secrets_are_listed_from_the_environment_without_a_credential_store()
    {
        Workspace(list: false);
        // The placeholder names secret cli-pg, which secret list reports as Missing until its
        // environment variable is set.
        Assert.Equal(0, Run("add", "server", "pg", "--server-type", "POSTGRESQL", "--connection-string", "Host=127.0.0.1;Password={secret:cli-pg}", "--description", "pg").Code);

        var missing = Run("secret", "list");
        Assert.Equal(1, missing.Code);
        Assert.Contains("Missing", missing.Output);
        _environment.Set("CALSAVO_SECRET_CLI_PG", "pw");
        Assert.Equal(0, Run("secret", "list").Code);

        // The constructor cleared DBUS_SESSION_BUS_ADDRESS, so there is no credential store and
        // secret set points to the environment variable instead.
        Assert.Contains("CALSAVO_SECRET_CLI_PG instead", Run("secret", "set", "cli-pg").Output);
        // Deleting the secret exits 1 for the same reason.
        Assert.Equal(1, Run("secret", "delete", "cli-pg").Code);
        // Names with a space or ! are refused.
        Assert.NotEqual(0, Run("secret", "set", "bad name!").Code);
    }

    /// <summary>
    /// CallerFilePath supplies this source file's path at compile time; two levels up from
    /// tests/CALSAVO.Cli.Tests is the repository root, which holds stubs/.
    /// </summary>
    private static string RepositoryRoot([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));
}
