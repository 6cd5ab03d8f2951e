/*
 * Tests WorkspaceEditor, which edits servers, database lists, targets and jobs through a session's
 * configuration store. Each Save method takes the item and its old name, or null for a new item.
 * On a rename it moves the item and repoints the items that used the old name, and it returns how
 * many it repointed. Delete methods leave users alone. The static Validate and UniqueName helpers
 * return a message or a name without touching the store. Each test works in its own temporary
 * workspace, removed on Dispose.
 */
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Services;
using CALSAVO.Core.Workspaces;

namespace CALSAVO.Tests.Configuration;

public class WorkspaceEditorTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("calsavo-editor-").FullName;
    private readonly CalsavoSession _session;
    private readonly WorkspaceEditor _editor;

    public WorkspaceEditorTests()
    {
        _session = new CalsavoSession(new CalsavoContext { WorkingDirectory = _folder });
        _session.Configuration.Init();
        _editor = new WorkspaceEditor(_session);
    }

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The store is read through the session, so the tests see exactly what the editor wrote.
    /// </summary>
    private IConfigurationStore Store => _session.Configuration;

    /// <summary>
    /// Builds an exact-match list on the given server, valid enough to save.
    /// </summary>
    private static DatabaseList List(string name, string server) =>
        new() { Name = name, Server = server, Type = DatabaseList.FilterType.ExactMatch, Filter = "db1" };

    /// <summary>
    /// Targets default to empty, and one CSV output is always set.
    /// </summary>
    private static Job Job(string name, List<string> lists, List<string>? targets = null) =>
        new() { Name = name, QueryFilePath = "q.sql", DatabaseListNames = lists, Targets = targets ?? [], Outputs = ["CSV"] };

    [Fact]
    public void Renaming_a_server_repoints_the_lists_that_use_it()
    {
        _editor.SaveServer(new DatabaseServer { Name = "old", ConnectionString = "Host=a" }, null);
        _editor.SaveList(List("one", "old"), null);
        _editor.SaveList(List("two", "old"), null);
        _editor.SaveList(List("other", "elsewhere"), null);

        // Renaming "old" to "new" repoints "one" and "two", so it returns 2. "other" uses a
        // different server and is left alone.
        int repointed = _editor.SaveServer(new DatabaseServer { Name = "new", ConnectionString = "Host=b" }, "old");

        Assert.Equal(2, repointed);
        // A rename replaces the item: "old" no longer exists.
        Assert.Equal(["new"], Store.GetAllDatabaseServers().Select(s => s.Name));
        Assert.Equal(["one", "two"], _editor.ListsUsingServer("new"));
        Assert.Empty(_editor.ListsUsingServer("old"));
        Assert.Equal("elsewhere", Store.GetDatabaseList("other").Server);
    }

    [Fact]
    public void Renaming_a_list_or_a_target_repoints_the_jobs_that_use_it()
    {
        _editor.SaveList(List("a", "s"), null);
        _editor.SaveTarget(new Target { Name = "share", Type = Target.TargetType.File, Directory = "x" }, null);
        // j1 uses list "a", target "share" and the built-in "output". j2 uses only "keep".
        _editor.SaveJob(Job("j1", ["a", "keep"], ["share", "output"]), null);
        _editor.SaveJob(Job("j2", ["keep"]), null);

        // Only j1 used "a" and "share", so each rename returns 1.
        Assert.Equal(1, _editor.SaveList(List("b", "s"), "a"));
        Assert.Equal(1, _editor.SaveTarget(new Target { Name = "archive", Type = Target.TargetType.File, Directory = "x" }, "share"));

        var job = Store.GetJob("j1");
        // The renamed entry keeps its place in the job's lists, and the other entries stay as they
        // were.
        Assert.Equal(["b", "keep"], job.DatabaseListNames);
        Assert.Equal(["archive", "output"], job.Targets);
        Assert.Equal(["j1"], _editor.JobsUsingTarget("archive"));
        Assert.Equal(["j1", "j2"], _editor.JobsUsingList("keep"));
        // The old target is gone after the rename.
        Assert.Throws<FileNotFoundException>(() => Store.GetTarget("share"));
    }

    [Fact]
    public void Renaming_the_built_in_target_keeps_it()
    {
        _editor.SaveJob(Job("j", ["a"], ["output"]), null);

        // Renaming "output" to "out2" repoints the one job and returns 1.
        Assert.Equal(1, _editor.SaveTarget(new Target { Name = "out2", Type = Target.TargetType.File, Directory = "output" }, "output"));

        // The built-in "output" is still listed beside the new "out2".
        Assert.Equal(["out2", "output"], Store.GetAllTargets().Select(t => t.Name));
        Assert.Equal(["out2"], Store.GetJob("j").Targets);
    }

    [Fact]
    public void Renaming_a_job_replaces_it_and_a_save_never_overwrites_another_item()
    {
        _editor.SaveJob(Job("first", ["a"]), null);
        _editor.SaveJob(Job("second", ["a"]), null);

        // Renaming "first" to "renamed" removes "first", and the sorted list shows "renamed"
        // before "second".
        _editor.SaveJob(Job("renamed", ["a"]), "first");
        Assert.Equal(["renamed", "second"], Store.GetAllJobs().Select(j => j.Name));

        // "SECOND" matches the existing "second" ignoring case, so the rename is refused. Saving a
        // new job under an existing name is refused too.
        Assert.Throws<InvalidOperationException>(() => _editor.SaveJob(Job("SECOND", ["b"]), "renamed"));
        Assert.Throws<InvalidOperationException>(() => _editor.SaveJob(Job("second", ["b"]), null));
        // Neither refused save changed the existing job.
        Assert.Equal(["a"], Store.GetJob("second").DatabaseListNames);
    }

    [Fact]
    public void Deleting_leaves_users_alone_and_a_missing_item_is_no_error()
    {
        _editor.SaveServer(new DatabaseServer { Name = "s" }, null);
        _editor.SaveList(List("l", "s"), null);

        // Deleting a server does not update or delete the lists that use it.
        _editor.DeleteServer("s");

        Assert.Equal(["l"], _editor.ListsUsingServer("s"));
        // Deleting a missing server throws nothing, and deleting the built-in target leaves it
        // listed.
        _editor.DeleteServer("s");
        _editor.DeleteTarget("output");
        Assert.Contains(Store.GetAllTargets(), t => t.Name == "output");
    }

    [Theory]
    [InlineData("[unclosed", true)]
    [InlineData("^tenant_\\d+$", false)]
    public void A_list_whose_regex_does_not_compile_is_refused(string pattern, bool refused)
    {
        // A regex list's filter is compiled during validation, so a pattern that cannot compile
        // fails here, before any run.
        var error = WorkspaceEditor.ValidateList(new DatabaseList { Name = "x", Server = "x", Type = DatabaseList.FilterType.Regex, Filter = pattern });

        Assert.Equal(refused, error is not null);
        if (refused) Assert.StartsWith("Invalid regex pattern", error);
    }

    [Fact]
    public void A_list_needs_a_name_a_server_and_a_filter()
    {
        // Each missing or bad part gives its own message: an invalid name, a missing server, or a
        // filter with no names. A comma-separated filter is accepted.
        Assert.Contains("name", WorkspaceEditor.ValidateList(new DatabaseList { Name = "a b", Server = "s", Filter = "db" }));
        Assert.Equal("Server is required", WorkspaceEditor.ValidateList(new DatabaseList { Name = "a", Filter = "db" }));
        Assert.Equal("At least one database name is required", WorkspaceEditor.ValidateList(new DatabaseList { Name = "a", Server = "s", Filter = " " }));
        Assert.Null(WorkspaceEditor.ValidateList(new DatabaseList { Name = "a", Server = "s", Filter = "db1,db2" }));
    }

    [Fact]
    public void Names_follow_the_rule_and_are_unique_ignoring_case_except_the_current_one()
    {
        List<string> existing = ["prod", "test"];

        Assert.NotNull(WorkspaceEditor.ValidateName("", "Server", existing, null));
        Assert.NotNull(WorkspaceEditor.ValidateName("my server", "Server", existing, null));
        // The duplicate check ignores case, and the message quotes the name as it was given.
        Assert.Equal("Server \"PROD\" already exists", WorkspaceEditor.ValidateName("PROD", "Server", existing, null));
        // The current name is excluded, so "prod" may be renamed to "Prod".
        Assert.Null(WorkspaceEditor.ValidateName("Prod", "Server", existing, "prod"));
        Assert.Null(WorkspaceEditor.ValidateName("prod-2", "Server", existing, null));

        // "PROD" takes "prod" ignoring case and "prod-2" is taken, so the next free suffix is 3. A
        // free name such as "dev" comes back unchanged.
        Assert.Equal("prod-3", WorkspaceEditor.UniqueName("prod", ["PROD", "prod-2"]));
        Assert.Equal("dev", WorkspaceEditor.UniqueName("dev", existing));
    }

    [Fact]
    public void A_job_needs_a_query_a_list_outputs_for_its_targets_and_a_valid_schedule()
    {
        Job Valid() => Job("j", ["a"], ["output"]);

        Assert.Null(WorkspaceEditor.ValidateJob(Valid()));
        // With no targets, no outputs are needed. Outputs are required only when the job has
        // targets, which is why clearing only the outputs fails.
        Assert.Null(WorkspaceEditor.ValidateJob(Change(Valid(), j => { j.Targets = []; j.Outputs = []; })));
        Assert.NotNull(WorkspaceEditor.ValidateJob(Change(Valid(), j => j.QueryFilePath = "")));
        Assert.NotNull(WorkspaceEditor.ValidateJob(Change(Valid(), j => j.DatabaseListNames = [])));
        Assert.NotNull(WorkspaceEditor.ValidateJob(Change(Valid(), j => j.Outputs = [])));
        Assert.NotNull(WorkspaceEditor.ValidateJob(Change(Valid(), j => j.Schedule = "every day")));
    }

    /// <summary>
    /// Changes the job in place and returns the same instance, so a change can be written inline.
    /// </summary>
    private static Job Change(Job job, Action<Job> change)
    {
        change(job);
        return job;
    }
}
