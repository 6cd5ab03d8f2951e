/*
 * Declares an internal class in the CLI service namespace with no members of its own.
 */
using static CALSAVO.Core.Models.Configuration.DatabaseList;
using static CALSAVO.Core.Models.Configuration.DatabaseServer;
using static CALSAVO.Core.Models.Configuration.Target;

using Spectre.Console;
using Spectre.Console.Rendering;


namespace CALSAVO.CLI.Service
{
    internal class InputFormGeneratorService
    {
    }
}
