/*
 * Stores workspace configuration as one YAML file per item, in a subfolder per kind under the
 * workspace folder. The public members only choose the folder; Read, ReadAll, Write and Delete
 * turn a folder and an item name into <name>.yaml and do the file work, with Load shared by single
 * and bulk reads. The file name decides an item's name over the one stored inside it. A built-in
 * target named output, pointing at the workspace output folder, is supplied while no
 * targets/output.yaml exists, and jobs pass through Complete so their lists are never null.
 */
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
    private static Target OutputTarget => new()
    {
        Name = OUTPUT,
        Type = Target.TargetType.File,
        Directory = OUTPUT,
        Description = "the workspace output folder"
    };

    /// <summary>
    /// Keys are written in camelCase, and null properties are left out of the written file.
    /// </summary>
    private static readonly ISerializer Serializer = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
        .Build();

    /// <summary>
    /// Keys the model does not know are skipped instead of failing the read.
    /// </summary>
    private static readonly IDeserializer Deserializer = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    /// <summary>
    /// Creates the marker folder and every item folder; folders that already exist are left as they
    /// are, so calling it again changes nothing.
    /// </summary>
    public void Init()
    {
        foreach (var folder in new[] { Workspace.MARKER, SERVERS, LISTS, JOBS, TARGETS, QUERIES, OUTPUT })
        {
            Directory.CreateDirectory(Path.Combine(workingDirectory, folder));
        }
    }

    public DatabaseServer[] GetAllDatabaseServers() => ReadAll<DatabaseServer>(SERVERS);
    public DatabaseList[] GetAllDatabaseLists() => ReadAll<DatabaseList>(LISTS);
    /// <summary>
    /// Jobs pass through Complete so callers can enumerate their lists without null checks.
    /// </summary>
    public Job[] GetAllJobs() => ReadAll<Job>(JOBS).Select(Complete).ToArray();

    public Target[] GetAllTargets()
    {
        var targets = ReadAll<Target>(TARGETS);
        // A file named output in any casing replaces the built-in target; otherwise the built-in
        // is added and the array re-sorted so it sits in name order with the rest.
        return targets.Any(t => string.Equals(t.Name, OUTPUT, StringComparison.OrdinalIgnoreCase))
            ? targets
            : targets.Append(OutputTarget).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public DatabaseServer GetDatabaseServer(string name) => Read<DatabaseServer>(SERVERS, name);
    public DatabaseList GetDatabaseList(string name) => Read<DatabaseList>(LISTS, name);
    public Job GetJob(string name) => Complete(Read<Job>(JOBS, name));

    /// <summary>
    /// Only the exact name output falls back to the built-in, and only while no file of that name
    /// exists, so a saved targets/output.yaml wins.
    /// </summary>
    public Target GetTarget(string name) => name == OUTPUT && !File.Exists(ItemPath(TARGETS, name))
        ? OutputTarget
        : Read<Target>(TARGETS, name);

    public void AddOrUpdateDatabaseServer(DatabaseServer server) => Write(SERVERS, server);
    public void AddOrUpdateDatabaseList(DatabaseList list) => Write(LISTS, list);
    public void AddOrUpdateJob(Job job) => Write(JOBS, job);
    public void AddOrUpdateTarget(Target target) => Write(TARGETS, target);

    public void DeleteDatabaseServer(string name) => Delete(SERVERS, name);
    public void DeleteDatabaseList(string name) => Delete(LISTS, name);
    public void DeleteJob(string name) => Delete(JOBS, name);
    public void DeleteTarget(string name) => Delete(TARGETS, name);

    private string ItemPath(string folder, string name) => Path.Combine(workingDirectory, folder, name + ".yaml");

    private T Read<T>(string folder, string name) where T : class, IConfigurationItem, new()
    {
        string path = ItemPath(folder, name);
        if (!File.Exists(path))
        {
            // Kind turns the folder into a readable noun, so a missing job reads Job "x" does not
            // exist.
            throw new FileNotFoundException($"{Kind(folder)} \"{name}\" does not exist.", path);
        }

        return Load<T>(path, name);
    }

    private static T Load<T>(string path, string name) where T : class, IConfigurationItem, new()
    {
        // An empty file deserializes to null, so a default item is used instead of failing.
        T item = Deserializer.Deserialize<T>(File.ReadAllText(path)) ?? new T();
        // The file name is the name, even when the file was renamed by hand; the item keeps its own spelling
        // only where the file system ignores case.
        if (!Workspace.PathComparer.Equals(item.Name, name))
        {
            item.Name = name;
        }

        return item;
    }

    private T[] ReadAll<T>(string folder) where T : class, IConfigurationItem, new()
    {
        string directory = Path.Combine(workingDirectory, folder);
        if (!Directory.Exists(directory))
        {
            return [];
        }

        // Items come back ordered by file name ignoring case, each named after its file.
        return Directory.EnumerateFiles(directory, "*.yaml")
            .Select(path => (Name: Path.GetFileNameWithoutExtension(path), Path: path))
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .Select(f => Load<T>(f.Path, f.Name))
            .ToArray();
    }

    private void Write(string folder, IConfigurationItem item)
    {
        string path = ItemPath(folder, item.Name);
        // The folder is created on demand, so writing works even before Init has run.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, Serializer.Serialize(item));
    }

    private void Delete(string folder, string name)
    {
        string path = ItemPath(folder, name);
        // Deleting an item that has no file is a no-op.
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

    /// <summary>
    /// Any folder other than servers, lists and jobs is reported as Target.
    /// </summary>
    private static string Kind(string folder) => folder switch
    {
        SERVERS => "Server",
        LISTS => "Database list",
        JOBS => "Job",
        _ => "Target"
    };
}
