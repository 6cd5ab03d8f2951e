using CALSAVO.Core.Workspaces;

namespace CALSAVO.Gui.Services;

/// <summary>The recent list of Core, kept in the settings folder and shared with the terminal UI.</summary>
public class RecentWorkspacesService : IRecentWorkspacesService
{
    public IEnumerable<string> GetRecentWorkspaces() => RecentWorkspaces.Get();

    public void AddRecentWorkspace(string path) => RecentWorkspaces.Add(path);

    public void RemoveRecentWorkspace(string path) => RecentWorkspaces.Remove(path);
}
