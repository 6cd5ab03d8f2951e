/*
 * Calls Init on the session's configuration and prints a next-step hint. It takes no settings and
 * returns 0 once Init returns.
 */
using CALSAVO.Core;
using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Commands
{
    internal class InitCommand(CalsavoSession calsavoSession) : Command
    {
        private readonly CalsavoSession _calsavoSession = calsavoSession;

        public override int Execute(CommandContext context)
        {
            _calsavoSession.Configuration.Init();

            AnsiConsole.WriteLine("Init completed type \"calsavo --help\" to see what to do next.");

            return 0;
        }
    }
}
