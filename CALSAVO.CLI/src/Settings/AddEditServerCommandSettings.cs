/*
 * Holds the command-line input for adding or editing a database server. Spectre.Console.Cli binds
 * a required positional name and optional connection string, description and server type, keeping
 * each as the raw string typed.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Settings;

internal class AddEditServerCommandSettings : BaseCommandSettings
{

  [CommandArgument(0, "<name>")]
  [Description("Unique server identifier that will be used in other commands")]
  public string Name { get; set; }

  [CommandOption("-c|--connection-string")]
  [Description("Database connection string. Filepath or folder for localdb or sqlite.")]
  public string ConnectionString { get; set; }

  [CommandOption("-d|--description")]
  [Description("Extra info about server")]
  public string Description { get; set; }

  /// <summary>
  /// The server type is free text here, and no value is checked against the listed names. The \n
  /// separators in the description put each type and its note on its own line.
  /// </summary>
  [CommandOption("-t|--server-type")]
  [Description("Server type\nMSSQL\nMSSQL_AVAILABILITY_GROUPS \"Any instance of an availability group, group databases are queried through their listeners\"\nMSSQL_LOCALDB_FILE\nMSSQL_LOCALDB_FOLDER \"Scan for mdf files in top directory\"\nMSSQL_LOCALDB_FOLDER_RECURSIVE \"Scan for mdf files in all subdirectories\"\nPOSTGRESQL\nMYSQL\nMARIADB\nSQLITE_FILE\nSQLITE_FOLDER \"Scan for db files in top directory\"\nSQLITE_FOLDER_RECURSIVE \"Scan for db files in all subdirectories\"")]
  public string ServerType { get; set; }
}
