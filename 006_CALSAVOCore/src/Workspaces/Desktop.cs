namespace CALSAVO.Core.Workspaces;

// CONTRACT STUB: replaced by the configuration helper (issue 3)
public static class Desktop
{
    public static bool IsAvailable => throw new NotImplementedException();
    public static string? FindApp() => throw new NotImplementedException();
    public static void StartApp(string app, string? workspacePath) => throw new NotImplementedException();
}
