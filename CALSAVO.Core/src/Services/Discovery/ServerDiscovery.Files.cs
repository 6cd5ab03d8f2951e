using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Services.DatabaseServices;
using static CALSAVO.Core.Models.Configuration.DatabaseServer;

namespace CALSAVO.Core.Services.Discovery;

public partial class ServerDiscovery
{
    /// <summary>
    /// The SQLite (.db, .sqlite, .sqlite3) and SQL Server (.mdf) files in a folder and its subfolders,
    /// at most <paramref name="limit"/> of them; folders that may not be read are skipped. For each kind
    /// found, the folder itself comes first as a choice that queries all of them. A .db file that is
    /// not SQLite (Thumbs.db and the like) is left out.
    /// </summary>
    public static IReadOnlyList<DiscoveredServer> FindFiles(string folder, int limit = DEFAULT_FILE_LIMIT)
    {
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var files = Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
            .Select(path => (Path: path, Type: FileType(path)))
            .Where(file => file.Type != null)
            .Take(Math.Max(limit, 0))
            .Select(file => FileServer(file.Type!.Value, file.Path, folder))
            .OrderBy(file => file.ConnectionString, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var folders = new List<DiscoveredServer>();
        foreach (var (fileType, folderType, recursiveType) in new[]
        {
            (DatabaseServerType.SQLITE_FILE, DatabaseServerType.SQLITE_FOLDER, DatabaseServerType.SQLITE_FOLDER_RECURSIVE),
            (DatabaseServerType.MSSQL_LOCALDB_FILE, DatabaseServerType.MSSQL_LOCALDB_FOLDER, DatabaseServerType.MSSQL_LOCALDB_FOLDER_RECURSIVE)
        })
        {
            var ofType = files.Where(f => f.ServerType == fileType).ToList();
            if (ofType.Count == 0)
                continue;
            var type = ofType.Any(f => Path.GetDirectoryName(f.ConnectionString) != folder) ? recursiveType : folderType;
            folders.Add(new DiscoveredServer
            {
                ServerType = type,
                Address = folder,
                Source = "folder",
                SuggestedName = SuggestName(Path.GetFileName(folder) + (fileType == DatabaseServerType.SQLITE_FILE ? "-sqlite" : "-mdf"), "databases"),
                ConnectionString = folder,
                SuggestedDescription = $"{ServerTypeInfo.Describe(type)}: {ofType.Count} in {Path.GetFileName(folder)}"
            });
        }

        return [.. folders, .. files];
    }

    private static DatabaseServerType? FileType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".mdf" => DatabaseServerType.MSSQL_LOCALDB_FILE,
        ".db" or ".sqlite" or ".sqlite3" when DatabaseFiles.IsSqlite(path) => DatabaseServerType.SQLITE_FILE,
        _ => null
    };

    private static DiscoveredServer FileServer(DatabaseServerType type, string path, string folder) => new()
    {
        ServerType = type,
        Address = path,
        Source = "folder",
        SuggestedName = SuggestName(Path.GetFileNameWithoutExtension(path), type == DatabaseServerType.SQLITE_FILE ? "sqlite" : "mdf"),
        ConnectionString = path,
        SuggestedDescription = $"{ServerTypeInfo.Describe(type)} {Path.GetRelativePath(folder, path)}"
    };
}
