using System.Text.RegularExpressions;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Plugins;
using CALSAVO.Core.Scheduling;
using CALSAVO.Core.Services;
using CALSAVO.Core.Targets;

namespace CALSAVO.Core.Workspaces;

/// <summary>
/// Adds, renames and deletes the items of the open workspace with their checks. A rename repoints the items that
/// use the old name; a delete leaves them alone, they fail until they are changed.
/// </summary>
public class WorkspaceEditor(CalsavoSession session)
{
    /// <summary>An error text, or null when the name is valid and no other item has it (case ignored).</summary>
    public static string? ValidateName(string? value, string kind, IEnumerable<string> existingNames, string? currentName)
    {
        string? error = ConfigurationName.Validate(value, kind);
        if (error is not null)
        {
            return error;
        }

        return existingNames.Any(n => SameName(n, value) && !SameName(n, currentName))
            ? $"{kind} \"{value}\" already exists"
            : null;
    }

    /// <summary>The suggested name, with -2, -3... added while another item has it.</summary>
    public static string UniqueName(string suggested, IEnumerable<string> existingNames)
    {
        var names = existingNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        string candidate = suggested;
        for (int suffix = 2; names.Contains(candidate); suffix++)
        {
            candidate = $"{suggested}-{suffix}";
        }

        return candidate;
    }

    /// <summary>An error text, or null when the list can be saved.</summary>
    public static string? ValidateList(DatabaseList list)
    {
        string? error = ConfigurationName.Validate(list.Name, "Database list");
        if (error is not null)
        {
            return error;
        }

        if (string.IsNullOrWhiteSpace(list.Server))
        {
            return "Server is required";
        }

        if (string.IsNullOrWhiteSpace(list.Filter))
        {
            return list.Type == DatabaseList.FilterType.Regex
                ? "Regex pattern is required"
                : "At least one database name is required";
        }

        if (list.Type == DatabaseList.FilterType.Regex)
        {
            try
            {
                _ = new Regex(list.Filter, RegexOptions.IgnoreCase);
            }
            catch (ArgumentException e)
            {
                return $"Invalid regex pattern: {e.Message}";
            }
        }

        return null;
    }

    /// <summary>An error text, or null when the job can be saved.</summary>
    public static string? ValidateJob(Job job)
    {
        string? error = ConfigurationName.Validate(job.Name, "Job");
        if (error is not null)
        {
            return error;
        }

        if (string.IsNullOrWhiteSpace(job.QueryFilePath))
        {
            return "Query file path is required";
        }

        if (job.DatabaseListNames is not { Count: > 0 })
        {
            return "Select at least one database list";
        }

        // A job that only shows its result on screen writes no file.
        if (job.Targets is { Count: > 0 } && job.Outputs is not { Count: > 0 })
        {
            return "Select at least one output";
        }

        return JobSchedule.Validate(job.Schedule);
    }

    /// <summary>An error text, or null when the target can be saved.</summary>
    public static string? ValidateTarget(Target target, PluginCatalog plugins) =>
        ConfigurationName.Validate(target.Name, "Target") ?? TargetValidator.Validate(target, plugins);

    public IReadOnlyList<string> ListsUsingServer(string serverName) =>
        Store.GetAllDatabaseLists().Where(l => l.Server == serverName).Select(l => l.Name).ToList();

    public IReadOnlyList<string> JobsUsingList(string listName) =>
        Store.GetAllJobs().Where(j => j.DatabaseListNames.Contains(listName)).Select(j => j.Name).ToList();

    public IReadOnlyList<string> JobsUsingTarget(string targetName) =>
        Store.GetAllJobs().Where(j => j.Targets.Contains(targetName)).Select(j => j.Name).ToList();

    /// <summary>Adds or updates the server; a rename repoints the lists. Returns how many lists were repointed.</summary>
    public int SaveServer(DatabaseServer server, string? previousName)
    {
        var store = Store;
        CheckFree("Server", server.Name, previousName, store.GetAllDatabaseServers().Select(s => s.Name));
        if (!IsRename(server.Name, previousName))
        {
            store.AddOrUpdateDatabaseServer(server);
            return 0;
        }

        // The old file goes first: on a file system that ignores case, a new spelling is the same file.
        store.DeleteDatabaseServer(previousName!);
        store.AddOrUpdateDatabaseServer(server);
        int repointed = 0;
        foreach (var list in store.GetAllDatabaseLists().Where(l => l.Server == previousName))
        {
            list.Server = server.Name;
            store.AddOrUpdateDatabaseList(list);
            repointed++;
        }

        return repointed;
    }

    /// <summary>Adds or updates the list; a rename repoints the jobs. Returns how many jobs were repointed.</summary>
    public int SaveList(DatabaseList list, string? previousName)
    {
        var store = Store;
        CheckFree("Database list", list.Name, previousName, store.GetAllDatabaseLists().Select(l => l.Name));
        if (!IsRename(list.Name, previousName))
        {
            store.AddOrUpdateDatabaseList(list);
            return 0;
        }

        store.DeleteDatabaseList(previousName!);
        store.AddOrUpdateDatabaseList(list);
        return RepointJobs(store, j => j.DatabaseListNames, previousName!, list.Name);
    }

    /// <summary>Adds or updates the job; a rename deletes the old one. Returns 0, nothing points at a job.</summary>
    public int SaveJob(Job job, string? previousName)
    {
        var store = Store;
        CheckFree("Job", job.Name, previousName, store.GetAllJobs().Select(j => j.Name));
        if (IsRename(job.Name, previousName))
        {
            store.DeleteJob(previousName!);
        }

        store.AddOrUpdateJob(job);
        return 0;
    }

    /// <summary>Adds or updates the target; a rename repoints the jobs. Returns how many jobs were repointed.</summary>
    public int SaveTarget(Target target, string? previousName)
    {
        var store = Store;
        CheckFree("Target", target.Name, previousName, store.GetAllTargets().Select(t => t.Name));
        if (!IsRename(target.Name, previousName))
        {
            store.AddOrUpdateTarget(target);
            return 0;
        }

        // The built-in target has no file of its own and stays.
        store.DeleteTarget(previousName!);
        store.AddOrUpdateTarget(target);
        return RepointJobs(store, j => j.Targets, previousName!, target.Name);
    }

    public void DeleteServer(string name) => Store.DeleteDatabaseServer(name);
    public void DeleteList(string name) => Store.DeleteDatabaseList(name);
    /// <remarks>The query file is kept.</remarks>
    public void DeleteJob(string name) => Store.DeleteJob(name);
    public void DeleteTarget(string name) => Store.DeleteTarget(name);

    /// <summary>The workspace the session has open now.</summary>
    private IConfigurationStore Store => session.Configuration;

    private static bool SameName(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool IsRename(string name, string? previousName) => previousName is not null && previousName != name;

    /// <summary>Refuses to overwrite another item with the name.</summary>
    private static void CheckFree(string kind, string name, string? previousName, IEnumerable<string> existingNames)
    {
        string? error = ValidateName(name, kind, existingNames, previousName);
        if (error is not null)
        {
            throw new InvalidOperationException(error);
        }
    }

    private static int RepointJobs(IConfigurationStore store, Func<Job, List<string>> names, string previousName, string name)
    {
        int repointed = 0;
        foreach (var job in store.GetAllJobs().Where(j => names(j).Contains(previousName)))
        {
            var list = names(job);
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == previousName)
                {
                    list[i] = name;
                }
            }

            store.AddOrUpdateJob(job);
            repointed++;
        }

        return repointed;
    }
}
