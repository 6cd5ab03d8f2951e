using CALSAVO.Core.Models.Configuration;

namespace CALSAVO.Core.Services;

// CONTRACT STUB: replaced by the configuration helper (issue 3)
public class YamlConfigurationStore(string workingDirectory) : IConfigurationStore
{
    public void Init() => throw new NotImplementedException();
    public DatabaseServer[] GetAllDatabaseServers() => throw new NotImplementedException();
    public DatabaseList[] GetAllDatabaseLists() => throw new NotImplementedException();
    public Job[] GetAllJobs() => throw new NotImplementedException();
    public Target[] GetAllTargets() => throw new NotImplementedException();
    public DatabaseServer GetDatabaseServer(string name) => throw new NotImplementedException();
    public DatabaseList GetDatabaseList(string name) => throw new NotImplementedException();
    public Job GetJob(string name) => throw new NotImplementedException();
    public Target GetTarget(string name) => throw new NotImplementedException();
    public void AddOrUpdateDatabaseServer(DatabaseServer server) => throw new NotImplementedException();
    public void AddOrUpdateDatabaseList(DatabaseList list) => throw new NotImplementedException();
    public void AddOrUpdateJob(Job job) => throw new NotImplementedException();
    public void AddOrUpdateTarget(Target target) => throw new NotImplementedException();
    public void DeleteDatabaseServer(string name) => throw new NotImplementedException();
    public void DeleteDatabaseList(string name) => throw new NotImplementedException();
    public void DeleteJob(string name) => throw new NotImplementedException();
    public void DeleteTarget(string name) => throw new NotImplementedException();
}
