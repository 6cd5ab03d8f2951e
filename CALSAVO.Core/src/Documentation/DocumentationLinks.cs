/*
 * Holds a fixed list of documentation topics; each topic has a title, a one-line summary and a
 * full page address built from the base address and a page name.
 */
namespace CALSAVO.Core.Documentation;

public record DocumentationTopic(string Title, string Covers, string Url);

/// <summary>The topics of the documentation website, for <c>calsavo help</c> and the Help of the terminal UI.</summary>
public static class DocumentationLinks
{
    public const string BASE_URL = "https://docs.example/docs/";

    /// <summary>
    /// Created once by the static initializer; the property has no setter and exposes a read-only
    /// list, so callers see the topics in this order.
    /// </summary>
    public static IReadOnlyList<DocumentationTopic> Topics { get; } =
    [
        Topic("Getting started", "Install, create a workspace and run a first job", "getting-started"),
        Topic("Workspaces", "The workspace folder, its files and the recent workspaces", "workspaces"),
        Topic("Servers", "Server types, connection strings and finding servers", "servers"),
        Topic("Database lists", "Picking the databases of a server by name or pattern", "database-lists"),
        Topic("Jobs", "Query files, outputs and running a job", "jobs"),
        Topic("Targets", "Delivering the files to a folder, by mail, to a webhook or a plugin", "targets"),
        Topic("Secrets", "{secret:name}, the credential store and CALSAVO_SECRET_ variables", "secrets"),
        Topic("Scheduling", "Cron schedules and the CALSAVO agent", "scheduling"),
        Topic("Plugins", "Output and target plugins, installing and writing one", "plugins"),
        Topic("Command line", "Every calsavo command and its options", "cli"),
        Topic("Licensing", "Evaluation, activation and the license file", "licensing"),
    ];

    /// <summary>
    /// The base address ends with a slash, so the page name is appended directly: page "jobs"
    /// becomes the base address followed by jobs.
    /// </summary>
    private static DocumentationTopic Topic(string title, string covers, string page) => new(title, covers, BASE_URL + page);
}
