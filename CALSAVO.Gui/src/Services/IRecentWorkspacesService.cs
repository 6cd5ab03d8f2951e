namespace CALSAVO.Gui.Services;

/// <summary>The workspaces opened lately on this computer.</summary>
public interface IRecentWorkspacesService
{
    IEnumerable<string> GetRecentWorkspaces();
    void AddRecentWorkspace(string path);
    void RemoveRecentWorkspace(string path);
}
