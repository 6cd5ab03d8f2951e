using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Services;
using CALSAVO.Core.Workspaces;

namespace CALSAVO.Tests.Configuration;

public class ConfigurationStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("calsavo-store-").FullName;
    private readonly IConfigurationStore _store;

    public ConfigurationStoreTests()
    {
        _store = new CalsavoSession(new CalsavoContext { WorkingDirectory = _folder }).Configuration;
        _store.Init();
    }

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void Init_makes_a_workspace_with_its_folders()
    {
        Assert.True(Workspace.IsWorkspace(_folder));
        foreach (var folder in new[] { "servers", "lists", "jobs", "targets", "queries", "output" })
            Assert.True(Directory.Exists(Path.Combine(_folder, folder)), folder);
    }

    [Fact]
    public void A_server_round_trips_and_a_missing_one_is_not_found()
    {
        _store.AddOrUpdateDatabaseServer(new DatabaseServer { Name = "pg01", ServerType = DatabaseServer.DatabaseServerType.POSTGRESQL, ConnectionString = "Host=localhost;Password={secret:pg}" });

        var server = _store.GetDatabaseServer("pg01");
        Assert.Equal(DatabaseServer.DatabaseServerType.POSTGRESQL, server.ServerType);
        Assert.Equal("Host=localhost;Password={secret:pg}", server.ConnectionString);
        Assert.Single(_store.GetAllDatabaseServers());

        _store.DeleteDatabaseServer("pg01");
        Assert.Throws<FileNotFoundException>(() => _store.GetDatabaseServer("pg01"));
    }

    [Fact]
    public void A_job_round_trips_and_a_missing_one_is_not_found()
    {
        _store.AddOrUpdateJob(new Job { Name = "daily", QueryFilePath = "report.sql", DatabaseListNames = ["a", "b"], Outputs = ["CSV", "Excel"], Targets = ["output"], Schedule = "0 6 * * 1-5" });

        var job = _store.GetJob("daily");
        Assert.Equal(["a", "b"], job.DatabaseListNames);
        Assert.Equal(["CSV", "Excel"], job.Outputs);
        Assert.Equal(["output"], job.Targets);
        Assert.Equal(("report.sql", "0 6 * * 1-5"), (job.QueryFilePath, job.Schedule));

        _store.DeleteJob("daily");
        Assert.Throws<FileNotFoundException>(() => _store.GetJob("daily"));
    }

    [Fact]
    public void A_target_round_trips_and_a_missing_one_is_not_found()
    {
        _store.AddOrUpdateTarget(new Target
        {
            Name = "team", Type = Target.TargetType.Mail, SmtpHost = "127.0.0.1", SmtpPort = 2525, Security = Target.MailSecurity.None,
            From = "a@example.com", To = ["b@example.com", "c@example.com"], Headers = new() { ["X-Key"] = "{secret:key}" },
        });

        var target = _store.GetTarget("team");
        Assert.Equal((Target.TargetType.Mail, "127.0.0.1", 2525, Target.MailSecurity.None), (target.Type, target.SmtpHost, target.SmtpPort, target.Security));
        Assert.Equal(["b@example.com", "c@example.com"], target.To!);
        Assert.Equal("{secret:key}", target.Headers!["X-Key"]);
        Assert.Null(target.Cc);

        _store.DeleteTarget("team");
        Assert.Throws<FileNotFoundException>(() => _store.GetTarget("team"));
    }

    [Fact]
    public void The_built_in_output_target_is_always_there_unless_a_file_overrides_it()
    {
        _store.AddOrUpdateTarget(new Target { Name = "share", Type = Target.TargetType.File, Directory = "/srv/share" });

        Assert.Equal(["output", "share"], _store.GetAllTargets().Select(t => t.Name));
        var output = _store.GetTarget("output");
        Assert.Equal((Target.TargetType.File, "output"), (output.Type, output.Directory));

        _store.AddOrUpdateTarget(new Target { Name = "output", Type = Target.TargetType.File, Directory = "elsewhere" });
        Assert.Equal("elsewhere", Assert.Single(_store.GetAllTargets(), t => t.Name == "output").Directory);

        _store.DeleteTarget("output");
        Assert.Equal("output", _store.GetTarget("output").Directory);
    }

    [Fact]
    public void A_folder_without_a_workspace_reads_as_empty()
    {
        var empty = new YamlConfigurationStore(Path.Combine(_folder, "none"));

        Assert.Empty(empty.GetAllDatabaseServers());
        Assert.Empty(empty.GetAllDatabaseLists());
        Assert.Empty(empty.GetAllJobs());
        Assert.Equal("output", Assert.Single(empty.GetAllTargets()).Name);
    }

    [Fact]
    public void Files_written_by_hand_are_read_by_their_file_name_sorted_with_lists_never_null()
    {
        File.WriteAllText(Path.Combine(_folder, "jobs", "b-job.yaml"), "queryFilePath: b.sql\ndatabaseListNames:\ntargets:\n");
        File.WriteAllText(Path.Combine(_folder, "jobs", "A-job.yaml"), "name: other\nqueryFilePath: a.sql\nunknownSetting: 1\n");

        var jobs = _store.GetAllJobs();

        Assert.Equal(["A-job", "b-job"], jobs.Select(j => j.Name));
        Assert.All(jobs, j => Assert.NotNull(j.DatabaseListNames));
        Assert.All(jobs, j => Assert.NotNull(j.Outputs));
        Assert.All(jobs, j => Assert.NotNull(j.Targets));

        File.WriteAllText(Path.Combine(_folder, "jobs", "c-job.yaml"), "name: C-JOB\n");
        Assert.All(_store.GetAllJobs(), j => _store.GetJob(j.Name));
    }
}
