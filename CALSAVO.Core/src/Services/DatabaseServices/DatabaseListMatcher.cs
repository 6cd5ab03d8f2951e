using System.Text.RegularExpressions;
using CALSAVO.Core.Models.Configuration;

namespace CALSAVO.Core.Services.DatabaseServices;

/// <summary>The databases of a server that a list picks: its comma list of names, or its regex (both ignore case).</summary>
public static class DatabaseListMatcher
{
    /// <summary>The matching databases, in the server's order and spelling.</summary>
    /// <exception cref="ArgumentException">The list's regex is not valid.</exception>
    public static IReadOnlyList<string> Match(DatabaseList list, IEnumerable<string> databases)
    {
        if (list.Type == DatabaseList.FilterType.Regex)
        {
            var regex = new Regex(list.Filter, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return databases.Where(d => regex.IsMatch(d)).ToList();
        }

        var names = Names(list);
        return databases.Where(d => names.Contains(d, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>The names of an ExactMatch list that are not among the databases.</summary>
    public static IReadOnlyList<string> Missing(DatabaseList list, IEnumerable<string> databases)
        => list.Type == DatabaseList.FilterType.ExactMatch
            ? Names(list).Except(databases, StringComparer.OrdinalIgnoreCase).ToList()
            : [];

    private static string[] Names(DatabaseList list)
        => list.Filter.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}
