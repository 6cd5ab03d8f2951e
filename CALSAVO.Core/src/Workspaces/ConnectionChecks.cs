/*
 * Probes database servers through DatabaseServiceRouter and turns the outcome into results that
 * carry a message. GetDatabasesAsync makes the one connection and converts any exception into an
 * error text; TestServerAsync reports how many databases came back, and PreviewListAsync applies a
 * database list to them and reports the matches and the names not found.
 */
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Services.DatabaseServices;

namespace CALSAVO.Core.Workspaces;

/// <summary>
/// Succeeded stays false unless set, so a result built from an error alone is a failure.
/// </summary>
public class ConnectionCheckResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// A list preview also carries the matched database names, empty on failure.
/// </summary>
public class ListPreview : ConnectionCheckResult
{
    public IReadOnlyList<string> Databases { get; init; } = [];
}

/// <summary>Connects to a server to test it, or to show the databases it has or a list picks. Failures come back with a message.</summary>
public class ConnectionChecks(DatabaseServiceRouter router)
{
    public async Task<ConnectionCheckResult> TestServerAsync(DatabaseServer server, CancellationToken cancellationToken = default)
    {
        var (databases, error) = await GetDatabasesAsync(server, cancellationToken);
        return error is not null
            ? new ConnectionCheckResult { Message = error }
            : new ConnectionCheckResult { Succeeded = true, Message = $"Connected to {server.Name}: {databases.Count} online database(s)." };
    }

    public async Task<ListPreview> PreviewListAsync(DatabaseList list, DatabaseServer server, CancellationToken cancellationToken = default)
    {
        var (databases, error) = await GetDatabasesAsync(server, cancellationToken);
        if (error is not null) return new ListPreview { Message = error };

        IReadOnlyList<string> matched;
        try
        {
            // Match throws ArgumentException when the list's filter is not a valid regex, which is
            // reported as a failed preview.
            matched = DatabaseListMatcher.Match(list, databases);
        }
        catch (ArgumentException ex)
        {
            return new ListPreview { Message = $"The filter of list {list.Name} is not a valid regex: {ex.Message}" };
        }

        var message = $"{matched.Count} of the {databases.Count} database(s) on {server.Name} match list {list.Name}.";
        // Any names Missing returns are appended to the message, as in Not found: a, b., while the
        // preview still succeeds.
        var missing = DatabaseListMatcher.Missing(list, databases);
        if (missing.Count > 0) message += $" Not found: {string.Join(", ", missing)}.";
        return new ListPreview { Succeeded = true, Message = message, Databases = matched };
    }

    /// <summary>The server's online databases, or the reason they could not be read.</summary>
    public async Task<(IReadOnlyList<string> Databases, string? Error)> GetDatabasesAsync(DatabaseServer server, CancellationToken cancellationToken = default)
    {
        try
        {
            // The router picks the database service for the server's type; an exception there is
            // caught the same way as a connection failure.
            return (await router.For(server.ServerType).GetDatabasesAsync(server, cancellationToken), null);
        }
        catch (Exception ex)
        {
            // The list is empty on error, so callers should check the error rather than the count.
            return ([], $"Could not connect to {server.Name}: {ex.Message}");
        }
    }
}
