using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Plugins;

namespace CALSAVO.Core.Workspaces;

// CONTRACT STUB: replaced by the configuration helper (issue 3)
public class WorkspaceEditor(CalsavoSession session)
{
    public static string? ValidateName(string? value, string kind, IEnumerable<string> existingNames, string? currentName) => throw new NotImplementedException();
    public static string UniqueName(string suggested, IEnumerable<string> existingNames) => throw new NotImplementedException();
    public static string? ValidateList(DatabaseList list) => throw new NotImplementedException();
    public static string? ValidateJob(Job job) => throw new NotImplementedException();
    public static string? ValidateTarget(Target target, PluginCatalog plugins) => throw new NotImplementedException();
    public IReadOnlyList<string> ListsUsingServer(string serverName) => throw new NotImplementedException();
    public IReadOnlyList<string> JobsUsingList(string listName) => throw new NotImplementedException();
    public IReadOnlyList<string> JobsUsingTarget(string targetName) => throw new NotImplementedException();
    public int SaveServer(DatabaseServer server, string? previousName) => throw new NotImplementedException();
    public int SaveList(DatabaseList list, string? previousName) => throw new NotImplementedException();
    public int SaveJob(Job job, string? previousName) => throw new NotImplementedException();
    public int SaveTarget(Target target, string? previousName) => throw new NotImplementedException();
    public void DeleteServer(string name) => throw new NotImplementedException();
    public void DeleteList(string name) => throw new NotImplementedException();
    public void DeleteJob(string name) => throw new NotImplementedException();
    public void DeleteTarget(string name) => throw new NotImplementedException();
}
