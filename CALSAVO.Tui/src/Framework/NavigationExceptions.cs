/*
 * Two exception types: one carries a section name, as both message and Section; the other carries
 * nothing.
 */
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CALSAVO.Tui.Framework;

internal sealed class NavigateException(string section) : Exception(section)
{
    public string Section { get; } = section;
}

internal sealed class QuitException : Exception;
