/*
 * Maps each DatabaseServerType value to a readable label and to a sample connection string. Both
 * methods are switch expressions with no state, and the static using lets the file name the nested
 * enum without its outer class.
 */
using static CALSAVO.Core.Models.Configuration.DatabaseServer;

namespace CALSAVO.Core.Models.Configuration;

/// <summary>Words and examples for each server type.</summary>
public static class ServerTypeInfo
{
    /// <summary>
    /// Every current enum value has its own label. A value outside the enum, such as a cast
    /// integer, falls back to ToString(), which gives that number.
    /// </summary>
    public static string Describe(DatabaseServerType type) => type switch
    {
        DatabaseServerType.MSSQL => "SQL Server",
        DatabaseServerType.MSSQL_AVAILABILITY_GROUPS => "SQL Server availability groups",
        DatabaseServerType.MSSQL_LOCALDB_FILE => "SQL Server .mdf file (LocalDB)",
        DatabaseServerType.MSSQL_LOCALDB_FOLDER => "SQL Server .mdf files in a folder (LocalDB)",
        DatabaseServerType.MSSQL_LOCALDB_FOLDER_RECURSIVE => "SQL Server .mdf files in a folder and its subfolders (LocalDB)",
        DatabaseServerType.POSTGRESQL => "PostgreSQL",
        DatabaseServerType.MYSQL => "MySQL",
        DatabaseServerType.MARIADB => "MariaDB",
        DatabaseServerType.SQLITE_FILE => "SQLite file",
        DatabaseServerType.SQLITE_FOLDER => "SQLite files in a folder",
        DatabaseServerType.SQLITE_FOLDER_RECURSIVE => "SQLite files in a folder and its subfolders",
        _ => type.ToString()
    };

    /// <summary>
    /// The file and folder types get a path instead of a connection string, and each recursive
    /// folder type shares the example of its plain folder type. Passwords appear as {secret:name}
    /// references, and an unknown value returns an empty string.
    /// </summary>
    public static string ConnectionStringExample(DatabaseServerType type) => type switch
    {
        DatabaseServerType.MSSQL => "Server=sql01;User Id=report;Password={secret:sql01};TrustServerCertificate=True",
        DatabaseServerType.MSSQL_AVAILABILITY_GROUPS => "Server=ag-listener;User Id=report;Password={secret:ag};TrustServerCertificate=True",
        DatabaseServerType.MSSQL_LOCALDB_FILE => @"C:\Data\Sales.mdf",
        DatabaseServerType.MSSQL_LOCALDB_FOLDER or DatabaseServerType.MSSQL_LOCALDB_FOLDER_RECURSIVE => @"C:\Data",
        DatabaseServerType.POSTGRESQL => "Host=pg01;Username=report;Password={secret:pg01}",
        DatabaseServerType.MYSQL or DatabaseServerType.MARIADB => "Server=mysql01;User ID=report;Password={secret:mysql01}",
        DatabaseServerType.SQLITE_FILE => "/data/app.db",
        DatabaseServerType.SQLITE_FOLDER or DatabaseServerType.SQLITE_FOLDER_RECURSIVE => "/data",
        _ => string.Empty
    };
}
