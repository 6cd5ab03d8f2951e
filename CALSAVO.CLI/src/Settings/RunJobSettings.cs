/*
 * Arguments for running a job: its name, how many databases are queried at once, an extra output
 * folder, and switches to show or review the merged result. Validate rejects settings the run
 * cannot use before the command starts.
 */
using System;
using System.ComponentModel;

using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Settings;

internal class RunJobSettings : CommandSettings
{
    [Description("Name of the job to run")]
    [CommandArgument(0, "<name>")]
    public string Name { get; set; } = string.Empty;

    [Description("Maximum number of databases queried in parallel")]
    [CommandOption("-p|--parallel")]
    [DefaultValue(4)]
    public int Parallel { get; set; } = 4;

    [Description("Also keep output files in this folder, in addition to delivering them to the job's targets")]
    [CommandOption("-o|--output-dir")]
    public string? OutputDirectory { get; set; }

    [Description("Show the merged result in the terminal. Jobs without targets always show it")]
    [CommandOption("--show")]
    public bool Show { get; set; }

    [Description("Show the merged result and ask before it is delivered to the job's targets")]
    [CommandOption("--review")]
    public bool Review { get; set; }

    public override ValidationResult Validate()
    {
        if (Parallel < 1)
        {
            return ValidationResult.Error("--parallel must be at least 1");
        }

        // Console.IsInputRedirected is true when input is piped or read from a file, where no
        // answer could be typed.
        if (Review && Console.IsInputRedirected)
        {
            return ValidationResult.Error("--review asks whether to deliver, it needs a terminal");
        }

        return ValidationResult.Success();
    }
}
