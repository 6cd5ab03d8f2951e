using CALSAVO.Core.Models.Configuration;

namespace CALSAVO.Core.Services;

/// <summary>The servers, lists, jobs and targets of a workspace.</summary>
public interface IConfigurationStore
{
    /// <summary>Creates the workspace folders in the working directory.</summary>
    void Init();

    DatabaseServer[] GetAllDatabaseServers();
    DatabaseList[] GetAllDatabaseLists();
    Job[] GetAllJobs();
    /// <summary>All targets, always with the built-in target "output".</summary>
    Target[] GetAllTargets();

    /// <exception cref="FileNotFoundException">There is no such item.</exception>
    DatabaseServer GetDatabaseServer(string name);
    /// <exception cref="FileNotFoundException">There is no such item.</exception>
    DatabaseList GetDatabaseList(string name);
    /// <exception cref="FileNotFoundException">There is no such item.</exception>
    Job GetJob(string name);
    /// <exception cref="FileNotFoundException">There is no such item.</exception>
    Target GetTarget(string name);

    void AddOrUpdateDatabaseServer(DatabaseServer server);
    void AddOrUpdateDatabaseList(DatabaseList list);
    void AddOrUpdateJob(Job job);
    void AddOrUpdateTarget(Target target);

    void DeleteDatabaseServer(string name);
    void DeleteDatabaseList(string name);
    void DeleteJob(string name);
    void DeleteTarget(string name);
}
