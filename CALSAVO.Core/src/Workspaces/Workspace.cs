using CALSAVO.Core.Services;

namespace CALSAVO.Core.Workspaces;

/// <summary>A workspace: a folder with a <c>.calsavo</c> folder, its configuration and its queries.</summary>
public static class Workspace
{
    public const string MARKER = ".calsavo";

    /// <summary>This computer's CALSAVO settings: the recent workspaces, plugins and the license.</summary>
    public static string SettingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "CALSAVO");

    /// <summary>The folder suggested for a new workspace.</summary>
    public static string ExamplePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "calsavo-workspace");

    /// <summary>Paths are compared as the file system of this computer does.</summary>
    internal static StringComparer PathComparer => OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    public static bool IsWorkspace(string path) =>
        !string.IsNullOrWhiteSpace(path) && Directory.Exists(Path.Combine(path, MARKER));

    /// <summary>Points the session at an existing workspace, adds it to the recent list and returns its full path.</summary>
    public static string Open(CalsavoSession session, string path)
    {
        path = FullPath(path);
        if (!Directory.Exists(path))
        {
            throw new InvalidOperationException($"Folder {path} does not exist.");
        }

        if (!IsWorkspace(path))
        {
            throw new InvalidOperationException(
                $"Folder {path} is not a CALSAVO workspace ({MARKER} folder not found). Create one with \"calsavo init\" or as a new workspace.");
        }

        session.Context.WorkingDirectory = path;
        RecentWorkspaces.Add(path);
        return path;
    }

    /// <summary>Creates a workspace in an empty or new folder, opens it and returns its full path.</summary>
    public static string Create(CalsavoSession session, string path)
    {
        path = FullPath(path);
        if (IsWorkspace(path))
        {
            throw new InvalidOperationException($"Folder {path} already holds a CALSAVO workspace, open it instead.");
        }

        if (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any())
        {
            throw new InvalidOperationException($"Folder {path} is not empty. A new workspace needs an empty or new folder.");
        }

        Directory.CreateDirectory(path);
        session.Context.WorkingDirectory = path;
        session.Configuration.Init();
        return Open(session, path);
    }

    /// <summary>The full path of a job's query file, or null when there is none.</summary>
    /// <remarks>A relative path is looked for in the workspace, then in its queries folder.</remarks>
    public static string? FindQueryFile(string workspaceDirectory, string queryFilePath)
    {
        if (string.IsNullOrWhiteSpace(queryFilePath))
        {
            return null;
        }

        try
        {
            if (Path.IsPathRooted(queryFilePath))
            {
                return File.Exists(queryFilePath) ? Path.GetFullPath(queryFilePath) : null;
            }

            return new[] { workspaceDirectory, Path.Combine(workspaceDirectory, YamlConfigurationStore.QUERIES) }
                .Select(folder => Path.GetFullPath(Path.Combine(folder, queryFilePath)))
                .FirstOrDefault(File.Exists);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The .sql files of the queries folder, in the form a job stores (relative to the queries folder).</summary>
    public static IEnumerable<string> QueryFiles(string workspaceDirectory)
    {
        string queries = Path.Combine(workspaceDirectory, YamlConfigurationStore.QUERIES);
        if (!Directory.Exists(queries))
        {
            return [];
        }

        return Directory.EnumerateFiles(queries, "*.sql", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(queries, file).Replace('\\', '/'))
            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The form a job stores of a chosen query file: relative to the queries folder or the workspace when it is
    /// inside them, else the full path. A relative path is taken as relative to the queries folder.
    /// </summary>
    public static string QueryFilePathToStore(string workspaceDirectory, string chosenPath)
    {
        string queries = Path.Combine(workspaceDirectory, YamlConfigurationStore.QUERIES);
        string full = Path.GetFullPath(chosenPath, Path.GetFullPath(queries));

        foreach (var folder in new[] { queries, workspaceDirectory })
        {
            string relative = Path.GetRelativePath(Path.GetFullPath(folder), full);
            if (!Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar))
            {
                return relative.Replace('\\', '/');
            }
        }

        return full;
    }

    private static string FullPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Please give the folder of the workspace.", nameof(path));
        }

        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
    }
}
