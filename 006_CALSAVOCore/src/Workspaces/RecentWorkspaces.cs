namespace CALSAVO.Core.Workspaces;

// CONTRACT STUB: replaced by the configuration helper (issue 3)
public static class RecentWorkspaces
{
    public static IReadOnlyList<string> Get() => throw new NotImplementedException();
    public static void Add(string path) => throw new NotImplementedException();
    public static void Remove(string path) => throw new NotImplementedException();
}
