/*
 * Carries the input for adding or editing a job and rejects a malformed schedule while the command
 * is parsed. The options stay raw strings. Outputs merges the --outputs flag with its older -t
 * alias. Spectre.Console.Cli calls Validate after binding, so a schedule that JobSchedule.Validate
 * reports an error for stops the command before it runs, while a blank or "none" schedule skips
 * the check.
 */
using System;
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using CALSAVO.Core.Scheduling;

namespace CALSAVO.CLI.Settings;

internal class AddEditJobSettings : BaseCommandSettings
{
  /// <summary>"-s none" removes the schedule of a job.</summary>
  public const string NO_SCHEDULE = "none";

  [CommandArgument(0, "<name>")]
  [Description("Job name (must be unique)")]
  public string Name { get; set; }

  [CommandOption("-d|--description")]
  [Description("Extra info about job")]
  public string Description { get; set; }

  [CommandOption("-q|--query-file-path")]
  [Description("Path to the query file")]
  public string QueryFilePath { get; set; }

  [CommandOption("-l|--database-list-names")]
  [Description("Comma delimited list of database list names")]
  public string DatabaseListNames { get; set; }

  [CommandOption("-o|--output-name")]
  [Description("Output name")]
  public string OutputName { get; set; }

  // "-t|--target-names" is the older name of --outputs, kept for scripts.
  [CommandOption("--outputs")]
  [Description("Comma delimited output formats: CSV, JSON, HTML, Excel")]
  public string OutputsOption { get; set; }

  [CommandOption("-t|--target-names")]
  [Description("Same as --outputs, kept for scripts written before targets existed")]
  public string LegacyTargetNames { get; set; }

  /// <summary>
  /// Example: --outputs "CSV" with -t "JSON" yields CSV. A blank or missing --outputs falls back to
  /// -t, which may itself be null.
  /// </summary>
  public string Outputs => !String.IsNullOrWhiteSpace(OutputsOption) ? OutputsOption : LegacyTargetNames;

  [CommandOption("--targets")]
  [Description("Comma delimited names of targets (calsavo list targets) output files are delivered to. \"output\" is the workspace output folder. \"none\": results are only shown on screen, and the agent won't run the job")]
  public string Targets { get; set; }

  [CommandOption("-s|--schedule")]
  [Description("Cron schedule used by CALSAVO.Agent, e.g. \"0 6 * * 1-5\" or @daily. Use \"none\" to remove schedule")]
  public string Schedule { get; set; }

  public override ValidationResult Validate()
  {
    // Reject an invalid schedule while the command is parsed
    if (!String.IsNullOrWhiteSpace(Schedule) && !String.Equals(Schedule.Trim(), NO_SCHEDULE, StringComparison.OrdinalIgnoreCase))
    {
      // The trimmed, case-insensitive comparison above lets " None " through unchecked. Any other
      // text is passed untrimmed to JobSchedule.Validate, where null means acceptable and a string
      // becomes the error message.
      string error = JobSchedule.Validate(Schedule);

      if (error != null)
        return ValidationResult.Error(error);
    }

    return ValidationResult.Success();
  }
}
