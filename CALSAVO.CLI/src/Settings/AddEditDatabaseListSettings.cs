/*
 * Holds the command-line input for adding or editing a database list. Spectre.Console.Cli binds a
 * required positional name and optional server, description, filter type and filter, all as raw
 * strings.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Settings;

internal class AddEditDatabaseListSettings : BaseCommandSettings
{
  /// <summary>
  /// Position 0 with angle brackets makes the name a required positional argument; each option
  /// below stays null when its flag is omitted.
  /// </summary>
  [CommandArgument(0, "<name>")]
  [Description("Database list name (must be unique)")]
  public string Name { get; set; }

  [CommandOption("-s|--server")]
  [Description("Database server")]
  public string Server { get; set; }

  [CommandOption("-d|--description")]
  [Description("Extra info about database list")]
  public string Description { get; set; }

  [CommandOption("-t|--filter-type")]
  [Description("Exact match or regex pattern (ExactMatch, Regex)")]
  public string FilterType { get; set; }

  [CommandOption("-f|--filter")]
  [Description("Comma delimited database list or regex pattern")]
  public string Filter { get; set; }
}
