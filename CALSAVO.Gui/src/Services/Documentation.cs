using CALSAVO.Core.Documentation;

namespace CALSAVO.Gui.Services;

/// <summary>One documentation topic as a page of the Help view.</summary>
public record DocPage(string Slug, string Title, string Path, string? WebsiteUrl, string Markdown);

/// <summary>The documentation pages: Core's topics, each with what it covers and its link.</summary>
public static class Documentation
{
    public static IReadOnlyList<DocPage> Pages { get; } = DocumentationLinks.Topics
        .Select(topic =>
        {
            var path = Uri.TryCreate(topic.Url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : topic.Url;
            return new DocPage(path.TrimEnd('/').Split('/')[^1], topic.Title, path, topic.Url,
                $"{topic.Covers}\n\n[Read it on the website]({topic.Url})");
        })
        .ToList();
}
