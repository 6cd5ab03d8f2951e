/*
 * Tests external plugins: folders with a plugin.json manifest and a command that reads a JSON
 * request on standard input. PluginInstaller copies a plugin folder or zip into the catalog
 * folder, replaces it by name and removes it. PluginCatalog lists official and installed plugins
 * and keeps the unreadable ones as broken. Two tests then run a job through the DI container,
 * using one plugin as an output and another as a target. The constructor points XDG_CONFIG_HOME
 * into the temporary folder, and Dispose restores the environment and deletes that folder.
 */
using System.IO.Compression;
using CALSAVO.Core;
using CALSAVO.Core.Extensions;
using CALSAVO.Core.Models;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Plugins;
using CALSAVO.Core.Secrets;
using CALSAVO.Core.Services;
using CALSAVO.Core.Targets;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace CALSAVO.Tests.Delivery;

[Collection("Environment")]
public class PluginTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("calsavo-plugins-").FullName;
    private readonly EnvironmentVariables _environment = new();
    private readonly PluginCatalog _catalog = new();

    public PluginTests() => _environment.Set("XDG_CONFIG_HOME", Path.Combine(_folder, "config"));

    public void Dispose()
    {
        _environment.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>One script for both kinds: writes the rows with '|' or copies the files into the setting "folder".</summary>
    private const string SCRIPT = """
        import json, shutil, sys
        request = json.load(sys.stdin)
        if request["kind"] == "output":
            with open(request["file"], "w") as f:
                f.write(request["job"] + "\n" + "|".join(request["columns"]) + "\n")
                for row in request["rows"]:
                    f.write("|".join("" if v is None else str(v) for v in row) + "\n")
        else:
            settings = request["settings"]
            if settings.get("fail"):
                sys.stderr.write("refused: " + settings["fail"])
                sys.exit(3)
            for name in request["files"]:
                shutil.copy(name, settings["folder"])
            print("copied " + str(len(request["files"])) + " files of " + request["job"] + " as " + settings["mode"])
        """;

    /// <summary>
    /// Writes a plugin source under sources/&lt;name&gt;, a manifest and the shared script, ready
    /// to pass to Install. Nothing is installed yet.
    /// </summary>
    private string WritePlugin(string name, string manifest)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_folder, "sources", name)).FullName;
        File.WriteAllText(Path.Combine(folder, "plugin.json"), manifest);
        File.WriteAllText(Path.Combine(folder, "plugin.py"), SCRIPT);
        return folder;
    }

    /// <summary>
    /// The manifest has a comment line, which the reader must accept. isOutput decides whether the
    /// plugin is an output or a target. "folder" and "mode" are required, "mode" defaults to
    /// "copy", and "fail" is optional.
    /// </summary>
    private static string Manifest(string name, string version, bool output) => $$"""
        {
          // comments are allowed
          "name": "{{name}}", "version": "{{version}}", "isOutput": {{(output ? "true" : "false")}}, "outputName": "PIPES",
          "command": "python3", "arguments": ["plugin.py"],
          "settings": [ { "name": "folder", "required": true }, { "name": "mode", "required": true, "default": "copy" }, { "name": "fail" } ]
        }
        """;

    [Fact]
    public void Installs_from_a_folder_and_a_zip_replaces_and_removes_but_keeps_official_plugins()
    {
        var installer = new PluginInstaller(_catalog);
        // The installed folder is named after the manifest's name "Drop", not after the source
        // folder "v1".
        var installed = installer.Install(WritePlugin("v1", Manifest("Drop", "1.0", output: false)));

        Assert.Equal(Path.Combine(_catalog.Directory, "Drop"), installed.Directory);
        // Find ignores case.
        Assert.Equal("1.0", _catalog.Find("drop")?.Manifest.Version);
        var listed = _catalog.List();
        // A non-output plugin is listed as a target, is not official and can be removed.
        Assert.Contains(listed, p => p is { Name: "Drop", UsedAs: "target", Official: false, CanRemove: true });
        // The seven built-in outputs and targets are listed as official and cannot be removed.
        Assert.All(new[] { "CSV", "JSON", "HTML", "Excel", "File", "Mail", "Webhook" },
            name => Assert.Contains(listed, p => p.Name == name && p.Official && !p.CanRemove));

        var zip = Path.Combine(_folder, "drop.zip");
        // The zip includes its base folder v2. Inspect reads its manifest without installing it.
        ZipFile.CreateFromDirectory(WritePlugin("v2", Manifest("drop", "2.0", output: false)), zip, CompressionLevel.Fastest, includeBaseDirectory: true);
        Assert.Equal("2.0", PluginInstaller.Inspect(zip).Version);
        installer.Install(zip);

        // The zip's plugin is named "drop", which replaces "Drop" ignoring case. One folder is
        // left, named as in the new manifest.
        Assert.Equal("2.0", Assert.Single(_catalog.Targets).Manifest.Version);
        Assert.Single(Directory.GetDirectories(_catalog.Directory));
        Assert.True(File.Exists(Path.Combine(_catalog.Directory, "drop", "plugin.py")));

        // Removing an official plugin throws. Removal ignores case and returns false once nothing
        // is left to remove.
        Assert.Throws<InvalidOperationException>(() => installer.Remove("Excel"));
        Assert.True(installer.Remove("DROP"));
        Assert.False(installer.Remove("drop"));
        Assert.Empty(Directory.GetDirectories(_catalog.Directory));
    }

    [Fact]
    public void Plugins_that_cannot_be_read_are_listed_as_broken_and_refused_by_Inspect()
    {
        // These plugins are written straight into the catalog folder, bypassing the installer.
        // Each has a different fault: bad JSON, no command, an official name, an output without an
        // output name, or no manifest at all.
        var broken = new Dictionary<string, string?>
        {
            ["bad-json"] = "{ \"name\": ",
            ["no-command"] = """{ "name": "x", "version": "1" }""",
            ["official-name"] = """{ "name": "CSV", "version": "1", "command": "python3" }""",
            ["output-without-name"] = """{ "name": "y", "version": "1", "command": "python3", "isOutput": true }""",
            ["no-manifest"] = null,
        };
        foreach (var (name, manifest) in broken)
        {
            var folder = Directory.CreateDirectory(Path.Combine(_catalog.Directory, name)).FullName;
            if (manifest is not null)
            {
                File.WriteAllText(Path.Combine(folder, "plugin.json"), manifest);
                // Inspect refuses every folder that has a manifest; the folder without a manifest
                // is only created.
                Assert.ThrowsAny<Exception>(() => PluginInstaller.Inspect(folder));
            }
        }
        WritePlugin("good", Manifest("good", "1", output: true));
        new PluginInstaller(_catalog).Install(Path.Combine(_folder, "sources", "good"));

        // Every bad folder is reported as broken with a non-blank error. They do not stop the good
        // plugin from loading.
        Assert.Equal(broken.Keys.Order(), _catalog.Broken.Select(b => Path.GetFileName(b.Directory)).Order());
        Assert.All(_catalog.Broken, b => Assert.False(string.IsNullOrWhiteSpace(b.Error)));
        Assert.Equal("good", Assert.Single(_catalog.Outputs).Manifest.Name);
        // An output plugin is listed by the output name its manifest gives.
        Assert.Contains(_catalog.List(), p => p is { Name: "good", UsedAs: "output PIPES" });
    }

    [Fact]
    public async Task A_job_writes_a_plugin_output_and_delivers_it_through_a_plugin_target()
    {
        _environment.Set("CALSAVO_LICENSE_FILE", Path.Combine(_folder, "license.json"));
        var installer = new PluginInstaller(_catalog);
        installer.Install(WritePlugin("pipes", Manifest("pipes", "1", output: true)));
        installer.Install(WritePlugin("drop", Manifest("drop", "1", output: false)));
        var drop = Directory.CreateDirectory(Path.Combine(_folder, "drop")).FullName;
        // The target's "folder" setting is the reference {secret:drop-folder}, resolved from this
        // variable at delivery.
        _environment.Set("CALSAVO_SECRET_DROP_FOLDER", drop);
        var databases = Directory.CreateDirectory(Path.Combine(_folder, "databases")).FullName;
        // With pooling off, disposing the connection releases the database file before the job
        // reads it.
        using (var connection = new SqliteConnection($"Data Source={Path.Combine(databases, "shop.db")};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // cake has a NULL amount, and ORDER BY item puts cake before tea.
            command.CommandText = "CREATE TABLE sales (item TEXT, amount INTEGER); INSERT INTO sales VALUES ('tea', 3), ('cake', NULL)";
            command.ExecuteNonQuery();
        }

        using var services = new ServiceCollection().AddCalsavoCore().BuildServiceProvider();
        var workspace = Path.Combine(_folder, "workspace");
        // The working directory is set before the store is fetched and initialised. Init then
        // creates the queries folder that the test writes sales.sql into.
        services.GetRequiredService<CalsavoContext>().WorkingDirectory = workspace;
        var store = services.GetRequiredService<CalsavoSession>().Configuration;
        store.Init();
        // A SQLITE_FOLDER server reads the database files in a folder, and the regex "." matches
        // any database name.
        store.AddOrUpdateDatabaseServer(new DatabaseServer { Name = "files", ServerType = DatabaseServer.DatabaseServerType.SQLITE_FOLDER, ConnectionString = databases });
        store.AddOrUpdateDatabaseList(new DatabaseList { Name = "shops", Server = "files", Type = DatabaseList.FilterType.Regex, Filter = "." });
        store.AddOrUpdateTarget(new Target { Name = "to-drop", Type = Target.TargetType.Plugin, Plugin = "drop", Settings = new() { ["folder"] = "{secret:drop-folder}" } });
        File.WriteAllText(Path.Combine(workspace, "queries", "sales.sql"), "SELECT item, amount FROM sales ORDER BY item");
        // The job names the output plugin by its name "pipes".
        var job = new Job { Name = "sales", QueryFilePath = "sales.sql", DatabaseListNames = ["shops"], Outputs = ["pipes"], Targets = ["to-drop"] };
        var runner = services.GetRequiredService<JobRunner>();

        // The plugin's output name PIPES is offered among the runner's outputs.
        Assert.Contains("PIPES", runner.AvailableOutputNames);
        var result = await runner.RunAsync(job, new JobRunOptions());

        // On failure, the assertion message joins the failed outputs and the target messages.
        Assert.True(result.Succeeded, string.Join("; ", result.FailedOutputs.Concat(result.TargetResults.Select(t => t.Message))));
        // The target's message is the script's stdout. "mode" was never set, so its default "copy"
        // was passed.
        Assert.Equal("copied 1 files of sales as copy", Assert.Single(result.TargetResults).Message);
        var written = File.ReadAllText(Assert.Single(Directory.GetFiles(drop, "*.pipes")));
        // The file holds the job name, then the _Server and _Database columns before the query's
        // columns, then one row per record with NULL written as empty.
        Assert.StartsWith("sales\n_Server|_Database|item|amount\nfiles|", written);
        Assert.EndsWith("|cake|\nfiles|shop.db|tea|3\n", written);
    }

    [Fact]
    public async Task A_failing_plugin_target_gives_its_error_and_missing_required_settings_are_refused()
    {
        new PluginInstaller(_catalog).Install(WritePlugin("drop", Manifest("drop", "1", output: false)));
        var file = Path.Combine(_folder, "sales.csv");
        File.WriteAllText(file, "a,b");
        var target = new Target { Name = "to-drop", Type = Target.TargetType.Plugin, Plugin = "drop", Settings = new() { ["folder"] = _folder, ["fail"] = "no space left" } };
        // The service is built directly from a resolver and the catalog, without the DI container.
        var service = new TargetDeliveryService(new SecretResolver(), _catalog);

        // The target validates because "folder" is set; "fail" only makes the script exit with
        // code 3.
        Assert.Null(TargetValidator.Validate(target, _catalog));
        var failed = await service.DeliverAsync(target, new DeliveryRequest { WorkingDirectory = _folder, Job = new Job { Name = "sales" }, Files = [file] });

        // A plugin that fails comes back as a result, not an exception, and its stderr text is in
        // the message.
        Assert.False(failed.Succeeded);
        Assert.Contains("refused: no space left", failed.Message);
        target.Settings.Remove("folder");
        // Without "folder", validation names the missing setting and the plugin.
        Assert.Contains("folder is required by plugin drop", TargetValidator.Validate(target, _catalog));
    }
}
