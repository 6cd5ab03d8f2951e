namespace CALSAVO.Core.Workspaces;

// CONTRACT STUB: replaced by the configuration helper (issue 3)
public static class Workspace
{
    public const string MARKER = ".calsavo";
    public static string SettingsDirectory => throw new NotImplementedException();
    public static string ExamplePath => throw new NotImplementedException();
    public static bool IsWorkspace(string path) => throw new NotImplementedException();
    /// <summary>Points the session at an existing workspace, adds it to the recent list and returns its full path.</summary>
    public static string Open(CalsavoSession session, string path) => throw new NotImplementedException();
    /// <summary>Creates a workspace in an empty or new folder, opens it and returns its full path.</summary>
    public static string Create(CalsavoSession session, string path) => throw new NotImplementedException();
    public static string? FindQueryFile(string workspaceDirectory, string queryFilePath) => throw new NotImplementedException();
    public static IEnumerable<string> QueryFiles(string workspaceDirectory) => throw new NotImplementedException();
    public static string QueryFilePathToStore(string workspaceDirectory, string chosenPath) => throw new NotImplementedException();
}
