namespace CALSAVO.Core.Workspaces;

/// <summary>
/// The workspaces opened last on this computer, newest first. Kept in the settings folder, so the terminal UI and
/// the desktop app share them.
/// </summary>
public static class RecentWorkspaces
{
    public const int MAX_COUNT = 10;

    private static string FilePath => Path.Combine(Workspace.SettingsDirectory, "recent-workspaces.txt");

    public static IReadOnlyList<string> Get()
    {
        if (!File.Exists(FilePath))
        {
            return [];
        }

        return File.ReadAllLines(FilePath)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .Distinct(Workspace.PathComparer)
            .ToList();
    }

    /// <summary>Puts the workspace first in the list.</summary>
    public static void Add(string path)
    {
        path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        Save(Get().Where(p => !Workspace.PathComparer.Equals(p, path)).Prepend(path).Take(MAX_COUNT));
    }

    /// <summary>Takes the workspace off the list; the folder is kept.</summary>
    public static void Remove(string path)
    {
        var paths = Get();
        var kept = paths.Where(p => !Workspace.PathComparer.Equals(p, path)).ToList();
        if (kept.Count != paths.Count)
        {
            Save(kept);
        }
    }

    private static void Save(IEnumerable<string> paths)
    {
        Directory.CreateDirectory(Workspace.SettingsDirectory);
        File.WriteAllLines(FilePath, paths);
    }
}
