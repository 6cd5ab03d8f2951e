/*
 * Shared settings base that adds no members to Spectre's CommandSettings.
 */
using CALSAVO.Core;
using CALSAVO.Core.Secrets;

using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Settings;
internal class BaseCommandSettings : CommandSettings
{

}
