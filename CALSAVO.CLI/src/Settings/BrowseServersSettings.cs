/*
 * Options for browsing: a switch that also searches the local network, and a folder that searches
 * for database files instead of servers.
 */
using System.ComponentModel;

using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Settings;

internal class BrowseServersSettings : CommandSettings
{
    [Description("Also search the local network (subnets of up to 1024 addresses)")]
    [CommandOption("-n|--network")]
    public bool Network { get; set; }

    [Description("Find SQLite and SQL Server database files in this folder instead of servers")]
    [CommandOption("-f|--folder")]
    public string? Folder { get; set; }
}
