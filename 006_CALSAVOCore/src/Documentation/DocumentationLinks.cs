namespace CALSAVO.Core.Documentation;

public record DocumentationTopic(string Title, string Covers, string Url);

// CONTRACT STUB: replaced by the configuration helper (issue 3)
public static class DocumentationLinks
{
    public static IReadOnlyList<DocumentationTopic> Topics => throw new NotImplementedException();
}
