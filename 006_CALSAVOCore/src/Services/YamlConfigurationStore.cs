using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Workspaces;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace CALSAVO.Core.Services;

/// <summary>
/// The configuration of a workspace folder: one YAML file per item, <c>&lt;name&gt;.yaml</c>, in
/// servers/, lists/, jobs/ and targets/.
/// </summary>
public class YamlConfigurationStore(string workingDirectory) : IConfigurationStore
{
    public const string SERVERS = "servers";
    public const string LISTS = "lists";
    public const string JOBS = "jobs";
    public const string TARGETS = "targets";
    public const string QUERIES = "queries";
    public const string OUTPUT = "output";

    /// <summary>The built-in target: the workspace output folder. A targets/output.yaml overrides it.</summary>
    public static Target OutputTarget => new()
    {
        Name = OUTPUT,
        Type = Target.TargetType.File,
        Directory = OUTPUT,
        Description = "the workspace output folder"
    };

    private static readonly ISerializer Serializer = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
        .Build();

    private static readonly IDeserializer Deserializer = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    public string WorkingDirectory { get; } = workingDirectory;

    public void Init()
    {
        foreach (var folder in new[] { Workspace.MARKER, SERVERS, LISTS, JOBS, TARGETS, QUERIES, OUTPUT })
        {
            Directory.CreateDirectory(Path.Combine(WorkingDirectory, folder));
        }
    }

    public DatabaseServer[] GetAllDatabaseServers() => ReadAll(SERVERS, (DatabaseServer s) => s.Name, (s, n) => s.Name = n);
    public DatabaseList[] GetAllDatabaseLists() => ReadAll(LISTS, (DatabaseList l) => l.Name, (l, n) => l.Name = n);
    public Job[] GetAllJobs() => ReadAll(JOBS, (Job j) => j.Name, (j, n) => j.Name = n).Select(Complete).ToArray();

    public Target[] GetAllTargets()
    {
        var targets = ReadAll(TARGETS, (Target t) => t.Name, (t, n) => t.Name = n);
        return targets.Any(t => string.Equals(t.Name, OUTPUT, StringComparison.OrdinalIgnoreCase))
            ? targets
            : targets.Append(OutputTarget).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public DatabaseServer GetDatabaseServer(string name) => Read(SERVERS, name, (DatabaseServer s) => s.Name, (s, n) => s.Name = n);
    public DatabaseList GetDatabaseList(string name) => Read(LISTS, name, (DatabaseList l) => l.Name, (l, n) => l.Name = n);
    public Job GetJob(string name) => Complete(Read(JOBS, name, (Job j) => j.Name, (j, n) => j.Name = n));

    public Target GetTarget(string name) => name == OUTPUT && !File.Exists(ItemPath(TARGETS, name))
        ? OutputTarget
        : Read(TARGETS, name, (Target t) => t.Name, (t, n) => t.Name = n);

    public void AddOrUpdateDatabaseServer(DatabaseServer server) => Write(SERVERS, server.Name, server);
    public void AddOrUpdateDatabaseList(DatabaseList list) => Write(LISTS, list.Name, list);
    public void AddOrUpdateJob(Job job) => Write(JOBS, job.Name, job);
    public void AddOrUpdateTarget(Target target) => Write(TARGETS, target.Name, target);

    public void DeleteDatabaseServer(string name) => Delete(SERVERS, name);
    public void DeleteDatabaseList(string name) => Delete(LISTS, name);
    public void DeleteJob(string name) => Delete(JOBS, name);
    public void DeleteTarget(string name) => Delete(TARGETS, name);

    private string ItemPath(string folder, string name) => Path.Combine(WorkingDirectory, folder, name + ".yaml");

    private T Read<T>(string folder, string name, Func<T, string> getName, Action<T, string> setName) where T : class, new()
    {
        string path = ItemPath(folder, name);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"{Kind(folder)} \"{name}\" does not exist.", path);
        }

        return Load(path, name, getName, setName);
    }

    private static T Load<T>(string path, string name, Func<T, string> getName, Action<T, string> setName) where T : class, new()
    {
        T item = Deserializer.Deserialize<T>(File.ReadAllText(path)) ?? new T();
        // The file name is the name, even when the file was renamed by hand; the file keeps its spelling
        // where the file system ignores case.
        if (!string.Equals(getName(item), name, StringComparison.OrdinalIgnoreCase))
        {
            setName(item, name);
        }

        return item;
    }

    private T[] ReadAll<T>(string folder, Func<T, string> getName, Action<T, string> setName) where T : class, new()
    {
        string directory = Path.Combine(WorkingDirectory, folder);
        if (!Directory.Exists(directory))
        {
            return [];
        }

        return Directory.EnumerateFiles(directory, "*.yaml")
            .Select(path => (Name: Path.GetFileNameWithoutExtension(path), Path: path))
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .Select(f => Load(f.Path, f.Name, getName, setName))
            .ToArray();
    }

    private void Write<T>(string folder, string name, T item)
    {
        string path = ItemPath(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, Serializer.Serialize(item));
    }

    private void Delete(string folder, string name)
    {
        string path = ItemPath(folder, name);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>The list properties of a job are never null, whatever the file holds.</summary>
    private static Job Complete(Job job)
    {
        job.DatabaseListNames ??= [];
        job.Outputs ??= [];
        job.Targets ??= [];
        return job;
    }

    private static string Kind(string folder) => folder switch
    {
        SERVERS => "Server",
        LISTS => "Database list",
        JOBS => "Job",
        _ => "Target"
    };
}
