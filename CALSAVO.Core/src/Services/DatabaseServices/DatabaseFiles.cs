using System.Text;

namespace CALSAVO.Core.Services.DatabaseServices;

/// <summary>Whether a file server type is one file, the files of a folder, or of its subfolders too.</summary>
public enum DatabaseFileScope { File, Folder, FolderRecursive }

/// <summary>
/// The databases of the file types: the file itself (its name is the database name), or each file
/// of a folder with one of the extensions (the path relative to the folder is the database name).
/// </summary>
internal static class DatabaseFiles
{
    private static readonly byte[] SqliteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");

    public static IReadOnlyList<string> List(string path, DatabaseFileScope scope, params string[] extensions)
    {
        if (scope == DatabaseFileScope.File)
        {
            if (!File.Exists(path)) throw new FileNotFoundException($"The database file {path} does not exist.", path);
            return [Path.GetFileName(path)];
        }

        if (!Directory.Exists(path)) throw new DirectoryNotFoundException($"The folder {path} does not exist.");
        var option = scope == DatabaseFileScope.FolderRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        return Directory.EnumerateFiles(path, "*", option)
            .Where(f => extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
            .Select(f => Path.GetRelativePath(path, f))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The file of one database listed by <see cref="List"/>.</summary>
    public static string PathOf(string path, DatabaseFileScope scope, string database)
        => Path.GetFullPath(scope == DatabaseFileScope.File ? path : Path.Combine(path, database));

    /// <summary>An empty file (a new database) or one that starts with the SQLite header; unreadable files count.</summary>
    public static bool IsSqlite(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var start = new byte[SqliteHeader.Length];
            return stream.Length == 0 || stream.ReadAtLeast(start, start.Length, throwOnEndOfStream: false) == start.Length && start.AsSpan().SequenceEqual(SqliteHeader);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }
}
