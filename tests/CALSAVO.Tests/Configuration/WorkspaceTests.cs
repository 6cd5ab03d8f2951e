/*
 * Tests the static Workspace, RecentWorkspaces and Desktop helpers against one session whose
 * context starts with its default working directory. Each test points XDG_CONFIG_HOME into its own
 * temporary folder, so the settings folder and the recent list start empty and are removed on
 * Dispose. The tests share the "Environment" collection because they change process variables.
 */
using CALSAVO.Core;
using CALSAVO.Core.Workspaces;

namespace CALSAVO.Tests.Configuration;

/// <summary>Opening and creating workspaces, the recent list in the settings folder, and the desktop app.</summary>
[Collection("Environment")]
public class WorkspaceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("calsavo-workspace-").FullName;
    private readonly EnvironmentVariables _environment = new();
    private readonly CalsavoSession _session = new(new CalsavoContext());

    /// <summary>
    /// Set in the constructor so the test's assertion about the settings folder and the recent list
    /// sees only this test's folder.
    /// </summary>
    public WorkspaceTests() => _environment.Set("XDG_CONFIG_HOME", Path.Combine(_folder, "config"));

    public void Dispose()
    {
        _environment.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void Creating_a_workspace_opens_it_and_lists_it_first_among_the_recent_ones()
    {
        string first = Path.Combine(_folder, "first"), second = Path.Combine(_folder, "new", "second");

        // Create returns the full path. It drops a trailing separator and creates missing parents
        // such as "new".
        Assert.Equal(first, Workspace.Create(_session, first));
        Assert.Equal(second, Workspace.Create(_session, second + Path.DirectorySeparatorChar));

        // Creating also opens the workspace, so the last workspace created becomes the session's
        // working directory.
        Assert.Equal(second, _session.Context.WorkingDirectory);
        Assert.True(Directory.Exists(Path.Combine(second, "servers")));
        Assert.Empty(_session.Configuration.GetAllJobs());
        // The most recently opened workspace comes first.
        Assert.Equal([second, first], RecentWorkspaces.Get());
        Assert.StartsWith(Path.Combine(_folder, "config"), Workspace.SettingsDirectory);

        // Opening "first" again moves it to the front.
        Assert.Equal(first, Workspace.Open(_session, first));
        Assert.Equal([first, second], RecentWorkspaces.Get());
        // Remove only drops the entry from the list; the folder stays on disk.
        RecentWorkspaces.Remove(second);
        Assert.Equal([first], RecentWorkspaces.Get());
        Assert.True(Directory.Exists(second));
    }

    [Fact]
    public void A_folder_that_is_not_a_workspace_is_not_opened_and_a_full_one_not_created()
    {
        string plain = Directory.CreateDirectory(Path.Combine(_folder, "plain")).FullName;
        File.WriteAllText(Path.Combine(plain, "notes.txt"), "x");
        string before = _session.Context.WorkingDirectory;

        // A folder holding unrelated files is not a workspace, and a missing folder is refused
        // too.
        Assert.Contains("not a CALSAVO workspace", Assert.Throws<InvalidOperationException>(() => Workspace.Open(_session, plain)).Message);
        Assert.Throws<InvalidOperationException>(() => Workspace.Open(_session, Path.Combine(_folder, "missing")));
        // Create refuses any folder that is not empty.
        Assert.Contains("not empty", Assert.Throws<InvalidOperationException>(() => Workspace.Create(_session, plain)).Message);

        // None of the failed calls changed the working directory or added to the recent list.
        Assert.Equal(before, _session.Context.WorkingDirectory);
        Assert.False(Workspace.IsWorkspace(plain));
        Assert.Empty(RecentWorkspaces.Get());
    }

    [Fact]
    public void Query_files_are_found_in_the_workspace_or_its_queries_folder_and_stored_relative()
    {
        string workspace = Workspace.Create(_session, Path.Combine(_folder, "ws"));
        string queries = Path.Combine(workspace, "queries");
        Directory.CreateDirectory(Path.Combine(queries, "sub"));
        File.WriteAllText(Path.Combine(queries, "sub", "b.sql"), "select 2");
        File.WriteAllText(Path.Combine(queries, "a.sql"), "select 1");
        File.WriteAllText(Path.Combine(workspace, "top.sql"), "select 3");

        // Files are listed recursively from the queries folder, relative and with '/'. top.sql at
        // the workspace root is not listed.
        Assert.Equal(["a.sql", "sub/b.sql"], Workspace.QueryFiles(workspace));
        // A bare name resolves under queries, a "queries/" prefix resolves from the workspace, and
        // an absolute path is kept. A missing or empty name gives null.
        Assert.Equal(Path.Combine(queries, "a.sql"), Workspace.FindQueryFile(workspace, "a.sql"));
        Assert.Equal(Path.Combine(queries, "a.sql"), Workspace.FindQueryFile(workspace, "queries/a.sql"));
        Assert.Equal(Path.Combine(workspace, "top.sql"), Workspace.FindQueryFile(workspace, Path.Combine(workspace, "top.sql")));
        Assert.Null(Workspace.FindQueryFile(workspace, "missing.sql"));
        Assert.Null(Workspace.FindQueryFile(workspace, ""));

        // Under queries the path is stored relative to queries, and at the root it is stored
        // relative to the workspace. A relative name is kept as given, and a path outside the
        // workspace stays absolute.
        Assert.Equal("sub/b.sql", Workspace.QueryFilePathToStore(workspace, Path.Combine(queries, "sub", "b.sql")));
        Assert.Equal("top.sql", Workspace.QueryFilePathToStore(workspace, Path.Combine(workspace, "top.sql")));
        Assert.Equal("new.sql", Workspace.QueryFilePathToStore(workspace, "new.sql"));
        string outside = Path.Combine(_folder, "outside.sql");
        Assert.Equal(outside, Workspace.QueryFilePathToStore(workspace, outside));
    }

    [Fact]
    public void The_desktop_app_is_found_on_the_path_and_a_desktop_needs_a_display()
    {
        string bin = Directory.CreateDirectory(Path.Combine(_folder, "bin")).FullName;
        // The expected executable name depends on the operating system.
        string app = Path.Combine(bin, OperatingSystem.IsWindows() ? "calsavo-gui.exe" : "calsavo-gui");
        File.WriteAllText(app, string.Empty);
        // The bin folder goes first on PATH, so FindApp finds this file before any other.
        _environment.Set("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        Assert.Equal(app, Desktop.FindApp());

        if (OperatingSystem.IsLinux())
        {
            // With both display variables cleared, no desktop is available. WAYLAND_DISPLAY on its
            // own is then enough.
            _environment.Set("DISPLAY", null);
            _environment.Set("WAYLAND_DISPLAY", null);
            Assert.False(Desktop.IsAvailable);
            _environment.Set("WAYLAND_DISPLAY", "wayland-0");
            Assert.True(Desktop.IsAvailable);
        }
    }
}
