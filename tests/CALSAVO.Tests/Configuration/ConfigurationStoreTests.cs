/*
 * Tests the YAML-backed configuration store against a new temporary folder for each test. A
 * session over that folder supplies the store, and Init prepares it before any test writes.
 * Dispose deletes the folder, so no test sees another test's jobs or targets. The tests cover a
 * job's round trip, the built-in "output" target, a folder that holds no workspace, and job files
 * written by hand.
 */
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Services;

namespace CALSAVO.Tests.Configuration;

public class ConfigurationStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("calsavo-store-").FullName;
    private readonly IConfigurationStore _store;

    public ConfigurationStoreTests()
    {
        _store = new CalsavoSession(new CalsavoContext { WorkingDirectory = _folder }).Configuration;
        // Init must run first: the last test writes straight into the "jobs" folder, and
        // File.WriteAllText would fail if that folder did not exist.
        _store.Init();
    }

    public void Dispose() => Directory.Delete(_folder, true);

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
        // After a delete, a lookup throws FileNotFoundException; it does not return null.
        Assert.Throws<FileNotFoundException>(() => _store.GetJob("daily"));
    }

    [Fact]
    public void The_built_in_output_target_is_always_there_unless_a_file_overrides_it()
    {
        _store.AddOrUpdateTarget(new Target { Name = "share", Type = Target.TargetType.File, Directory = "/srv/share" });

        // The built-in "output" is listed with the targets saved as files, and the list is sorted
        // by name.
        Assert.Equal(["output", "share"], _store.GetAllTargets().Select(t => t.Name));
        var output = _store.GetTarget("output");
        Assert.Equal((Target.TargetType.File, "output"), (output.Type, output.Directory));

        // A target file named "output" replaces the built-in one in the list, so only one "output"
        // appears, with the file's directory.
        _store.AddOrUpdateTarget(new Target { Name = "output", Type = Target.TargetType.File, Directory = "elsewhere" });
        Assert.Equal("elsewhere", Assert.Single(_store.GetAllTargets(), t => t.Name == "output").Directory);

        _store.DeleteTarget("output");
        // Deleting the overriding file brings back the built-in target, whose directory is
        // "output".
        Assert.Equal("output", _store.GetTarget("output").Directory);
    }

    [Fact]
    public void A_folder_without_a_workspace_reads_as_empty()
    {
        // The folder "none" is never created, yet the store still reads: no jobs and only the
        // built-in target.
        var empty = new YamlConfigurationStore(Path.Combine(_folder, "none"));

        Assert.Empty(empty.GetAllJobs());
        Assert.Equal("output", Assert.Single(empty.GetAllTargets()).Name);
    }

    [Fact]
    public void Files_written_by_hand_are_read_by_their_file_name_sorted_with_lists_never_null()
    {
        // b-job has no name key and empty list keys. A-job's name key says "other" and it has a
        // key the model does not know.
        File.WriteAllText(Path.Combine(_folder, "jobs", "b-job.yaml"), "queryFilePath: b.sql\ndatabaseListNames:\ntargets:\n");
        File.WriteAllText(Path.Combine(_folder, "jobs", "A-job.yaml"), "name: other\nqueryFilePath: a.sql\nunknownSetting: 1\n");

        var jobs = _store.GetAllJobs();

        // Names come from the file names, not from the name key, and "A-job" sorts before "b-job".
        Assert.Equal(["A-job", "b-job"], jobs.Select(j => j.Name));
        Assert.All(jobs, j => Assert.NotNull(j.DatabaseListNames));
        Assert.All(jobs, j => Assert.NotNull(j.Outputs));
        Assert.All(jobs, j => Assert.NotNull(j.Targets));

        File.WriteAllText(Path.Combine(_folder, "jobs", "c-job.yaml"), "name: C-JOB\n");
        // c-job.yaml says its name is C-JOB, but every name that is listed must still resolve
        // through GetJob.
        Assert.All(_store.GetAllJobs(), j => _store.GetJob(j.Name));
    }
}
