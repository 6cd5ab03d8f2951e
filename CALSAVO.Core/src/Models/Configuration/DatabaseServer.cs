namespace CALSAVO.Core.Models.Configuration;

/// <summary>A database server (or a database file or folder) that jobs query.</summary>
public class DatabaseServer : IConfigurationItem
{
    public enum DatabaseServerType
    {
        MSSQL,
        MSSQL_AVAILABILITY_GROUPS,
        MSSQL_LOCALDB_FILE,
        MSSQL_LOCALDB_FOLDER,
        MSSQL_LOCALDB_FOLDER_RECURSIVE,
        POSTGRESQL,
        MYSQL,
        MARIADB,
        SQLITE_FILE,
        SQLITE_FOLDER,
        SQLITE_FOLDER_RECURSIVE
    }

    public string Name { get; set; } = string.Empty;
    public DatabaseServerType ServerType { get; set; }
    /// <summary>Connection string, or the file or folder path for the file and folder types.</summary>
    public string ConnectionString { get; set; } = string.Empty;
    public string? Description { get; set; }
}
