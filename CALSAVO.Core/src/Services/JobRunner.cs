/*
 * Runs a job from start to finish. It checks the license and the job's targets, reads the query
 * file and gathers the databases of the job's lists. It queries those databases in parallel and
 * merges the results into one table, then writes the outputs into a temporary run folder. After an
 * optional review it copies the files to the output directory and delivers them to the targets. A
 * failing list, database, output or target is recorded in the JobRunResult and the run goes on,
 * while cancellation is rethrown. The run folder is deleted on every exit, so only the copies
 * survive.
 */
using System.Data;
using System.Diagnostics;
using CALSAVO.Core.Models;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Plugins;
using CALSAVO.Core.Services.DatabaseServices;
using CALSAVO.Core.Targets;
using CALSAVO.Core.Workspaces;
using CALSAVO.Licensing;

namespace CALSAVO.Core.Services;

/// <summary>
/// Runs a job: its query on every database of its lists in parallel, the rows merged into one table
/// with _Server and _Database columns, written to its outputs and delivered to its targets.
/// </summary>
public class JobRunner(CalsavoSession session, DatabaseServiceRouter router, TargetDeliveryService delivery, PluginCatalog plugins, LicenseService license)
{
    /// <summary>
    /// Merge relies on these being columns 0 and 1 of the merged table; the result columns start at
    /// index 2.
    /// </summary>
    public const string SERVER_COLUMN = "_Server";
    public const string DATABASE_COLUMN = "_Database";

    /// <summary>
    /// Built-in names come first, then plugin outputs under their OutputName, or their manifest
    /// Name when that is null. The error message for an unknown output in WriteOutputsAsync lists
    /// these names.
    /// </summary>
    public IEnumerable<string> AvailableOutputNames => OutputWriters.BuiltIn.Concat(plugins.Outputs.Select(OutputNameOf));

    /// <exception cref="LicenseException">Jobs may not run (the evaluation has ended, or the license has).</exception>
    /// <exception cref="OperationCanceledException">The run was cancelled.</exception>
    public async Task<JobRunResult> RunAsync(Job job, JobRunOptions options, IProgress<JobProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The license is checked before anything else, so a run that may not go ahead reads no
        // file and contacts no server.
        license.EnsureCanRun();

        var stopwatch = Stopwatch.StartNew();
        var result = new JobRunResult { Job = job };
        // A job without targets fails unless the caller allows it; it then runs as ScreenOnly, and
        // the delivery step is skipped.
        if (job.Targets.Count == 0)
        {
            if (!options.AllowJobsWithoutTargets)
            {
                throw new InvalidOperationException($"Job {job.Name} has no targets, so there is nowhere to deliver its result. Add a target to it.");
            }
            result.ScreenOnly = true;
        }

        var workingDirectory = session.Context.WorkingDirectory;
        var store = session.Configuration;
        // A missing query file stops the run here, before any database server is contacted.
        var queryFile = Workspace.FindQueryFile(workingDirectory, job.QueryFilePath)
            ?? throw new FileNotFoundException($"The query file {job.QueryFilePath} of job {job.Name} does not exist.", job.QueryFilePath);
        var sql = await File.ReadAllTextAsync(queryFile, cancellationToken);

        var databases = await CollectDatabasesAsync(job, store, result, cancellationToken);
        progress?.Report(new JobProgress { Stage = JobProgressStage.CollectingDatabases, Total = databases.Count });

        // The returned array lines up index for index with databases; a failed database leaves
        // null at its index.
        var tables = await QueryAsync(databases, sql, options, result, progress, cancellationToken);
        var merged = Merge(databases, tables);
        result.TotalRows = merged.Rows.Count;
        if (options.KeepData) result.Data = merged;

        // Every output file is written here first. The finally block deletes the folder, so the
        // paths in files are gone once RunAsync returns and only copies in OutputFiles remain.
        var runFolder = Directory.CreateTempSubdirectory("calsavo-run-").FullName;
        try
        {
            var files = await WriteOutputsAsync(job, merged, runFolder, result, progress, cancellationToken);

            // The callback sees the merged table after the outputs are written. Answering false
            // ends the run with DeliveryDiscarded, before any copy or delivery.
            if (options.ReviewBeforeDelivery is not null)
            {
                progress?.Report(new JobProgress { Stage = JobProgressStage.AwaitingReview });
                var deliver = await options.ReviewBeforeDelivery(merged, cancellationToken);
                // A cancel during the review stops the run here instead of going on to deliver.
                cancellationToken.ThrowIfCancellationRequested();
                if (!deliver)
                {
                    result.DeliveryDiscarded = true;
                    result.Duration = stopwatch.Elapsed;
                    return result;
                }
            }

            // The copy comes before delivery, so the caller's copies exist even if a target fails;
            // copy errors go to FailedOutputs.
            if (!string.IsNullOrWhiteSpace(options.OutputDirectory)) result.OutputFiles.AddRange(CopyFiles(files, options.OutputDirectory, result));

            if (!result.ScreenOnly)
            {
                // DatabaseCount counts DatabaseResults, which also holds one entry for each list
                // that could not be read, not only queried databases.
                await DeliverAsync(job, store, new DeliveryRequest
                {
                    WorkingDirectory = workingDirectory,
                    Job = job,
                    Files = files,
                    TotalRows = result.TotalRows,
                    DatabaseCount = result.DatabaseResults.Count,
                    FailedCount = result.FailedCount
                }, result, progress, cancellationToken);
            }

            // Without an output directory, the files that stay are the copies the output target made (the workspace output folder)
            if (string.IsNullOrWhiteSpace(options.OutputDirectory)
                && result.TargetResults.Any(t => t.Succeeded && string.Equals(t.TargetName, YamlConfigurationStore.OUTPUT, StringComparison.OrdinalIgnoreCase))
                && store.GetTarget(YamlConfigurationStore.OUTPUT) is { Type: Target.TargetType.File } output)
            {
                // Only a succeeded built-in output target of type File counts here. Each reported
                // path is that target's folder joined with the run file's name.
                var folder = TargetDeliveryService.FolderOf(output, workingDirectory);
                result.OutputFiles.AddRange(files.Select(f => Path.Combine(folder, Path.GetFileName(f))));
            }
        }
        finally
        {
            // The delete is recursive and runs on every exit: normal end, discarded review or
            // exception.
            Directory.Delete(runFolder, true);
        }

        // Duration includes any time spent waiting for the review callback.
        result.Duration = stopwatch.Elapsed;
        return result;
    }

    private static string OutputNameOf(InstalledPlugin plugin) => plugin.Manifest.OutputName ?? plugin.Manifest.Name;

    /// <summary>The databases of the job's lists; a list whose server can't be read is a failure in the result.</summary>
    private async Task<List<(DatabaseServer Server, string Database)>> CollectDatabasesAsync(
        Job job, IConfigurationStore store, JobRunResult result, CancellationToken cancellationToken)
    {
        var databases = new List<(DatabaseServer Server, string Database)>();
        foreach (var listName in job.DatabaseListNames)
        {
            DatabaseList? list = null;
            DatabaseServer? server = null;
            IReadOnlyList<string> online, matched;
            // Any failure in reading the list, its server, the server's online databases or the
            // match becomes one DatabaseResult named "(list name)". Its server name is whatever
            // was known when the failure happened.
            try
            {
                list = store.GetDatabaseList(listName);
                server = store.GetDatabaseServer(list.Server);
                online = await router.For(server.ServerType).GetDatabasesAsync(server, cancellationToken);
                matched = DatabaseListMatcher.Match(list, online);
            }
            catch (Exception ex)
            {
                // A cancelled run is rethrown rather than recorded as a failed list.
                cancellationToken.ThrowIfCancellationRequested();
                result.DatabaseResults.Add(new DatabaseResult { ServerName = server?.Name ?? list?.Server, DatabaseName = $"(list {listName})", Exception = ex });
                continue;
            }

            // A database that the list names but the server lacks is only a warning; the other
            // matches still run.
            foreach (var missing in DatabaseListMatcher.Missing(list, online))
            {
                result.Warnings.Add($"List {list.Name}: there is no database {missing} on {server.Name}.");
            }
            if (matched.Count == 0) result.Warnings.Add($"List {list.Name} matches no database on {server.Name}.");

            foreach (var database in matched)
            {
                // The same database reached through two lists is queried once. The match is by
                // server name and by database name ignoring case, and the first list's entry is
                // kept.
                if (!databases.Any(d => d.Server.Name == server.Name && string.Equals(d.Database, database, StringComparison.OrdinalIgnoreCase)))
                {
                    databases.Add((server, database));
                }
            }
        }

        // With no lists the run still goes on; the merged table then has only the _Server and
        // _Database columns.
        if (job.DatabaseListNames.Count == 0) result.Warnings.Add($"Job {job.Name} has no database lists.");
        return databases;
    }

    /// <summary>The query on each database, at most MaxDegreeOfParallelism at once; a failure is kept in the result.</summary>
    private async Task<DataTable?[]> QueryAsync(List<(DatabaseServer Server, string Database)> databases, string sql,
        JobRunOptions options, JobRunResult result, IProgress<JobProgress>? progress, CancellationToken cancellationToken)
    {
        // Both arrays are written by index, so the finish order of the parallel queries does not
        // change the order of the results or the rows.
        var tables = new DataTable?[databases.Count];
        var results = new DatabaseResult[databases.Count];
        // A value of zero or less becomes 1, which runs the queries one at a time.
        var parallel = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, options.MaxDegreeOfParallelism), CancellationToken = cancellationToken };

        await Parallel.ForEachAsync(Enumerable.Range(0, databases.Count), parallel, async (i, token) =>
        {
            var (server, database) = databases[i];
            progress?.Report(new JobProgress { Stage = JobProgressStage.DatabaseStarting, ServerName = server.Name, DatabaseName = database });
            try
            {
                tables[i] = await router.For(server.ServerType).QueryAsync(server, database, sql, token);
                results[i] = new DatabaseResult { ServerName = server.Name, DatabaseName = database, RowCount = tables[i]!.Rows.Count };
            }
            catch (Exception ex)
            {
                // A cancellation ends the whole loop; any other error is stored for this database
                // alone.
                token.ThrowIfCancellationRequested();
                results[i] = new DatabaseResult { ServerName = server.Name, DatabaseName = database, Exception = ex };
            }
            progress?.Report(new JobProgress
            {
                Stage = JobProgressStage.DatabaseFinished,
                ServerName = server.Name,
                DatabaseName = database,
                RowCount = results[i].RowCount,
                Error = results[i].Exception
            });
        });
        // Cancellation surfaces here before any partial results are added to the result.
        cancellationToken.ThrowIfCancellationRequested();

        result.DatabaseResults.AddRange(results);
        return tables;
    }

    /// <summary>
    /// One table: _Server, _Database, then the columns of all results united by name (ignoring case).
    /// A column whose type differs between databases holds objects.
    /// </summary>
    private static DataTable Merge(List<(DatabaseServer Server, string Database)> databases, DataTable?[] tables)
    {
        // A name keeps the casing and position where it is first seen. For example, if one
        // database returns Amount as decimal and another returns amount as double, there is a
        // single column Amount of type object.
        var columns = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (var table in tables.OfType<DataTable>())
        {
            foreach (DataColumn column in table.Columns)
            {
                if (!columns.TryGetValue(column.ColumnName, out var type))
                {
                    columns[column.ColumnName] = column.DataType;
                    order.Add(column.ColumnName);
                }
                else if (type != column.DataType)
                {
                    columns[column.ColumnName] = typeof(object);
                }
            }
        }

        var merged = new DataTable();
        merged.Columns.Add(SERVER_COLUMN, typeof(string));
        merged.Columns.Add(DATABASE_COLUMN, typeof(string));
        foreach (var name in order) merged.Columns.Add(name, columns[name]);

        for (var i = 0; i < tables.Length; i++)
        {
            if (tables[i] is not { } table) continue;
            // This maps each source column to its merged index through a case-insensitive lookup.
            // For example, with order [Id, Name, Total], source columns (id, Name) map to
            // positions [2, 3]. Merged columns that the source lacks keep the DBNull from
            // Array.Fill.
            var positions = table.Columns.Cast<DataColumn>().Select(c => merged.Columns.IndexOf(order.First(n => string.Equals(n, c.ColumnName, StringComparison.OrdinalIgnoreCase)))).ToArray();
            foreach (DataRow row in table.Rows)
            {
                var values = new object[merged.Columns.Count];
                Array.Fill(values, DBNull.Value);
                values[0] = databases[i].Server.Name;
                values[1] = databases[i].Database;
                for (var c = 0; c < positions.Length; c++) values[positions[c]] = row[c];
                merged.Rows.Add(values);
            }
        }
        return merged;
    }

    /// <summary>Writes each output into the run folder; a failing output is kept in FailedOutputs.</summary>
    private async Task<List<string>> WriteOutputsAsync(Job job, DataTable data, string runFolder, JobRunResult result,
        IProgress<JobProgress>? progress, CancellationToken cancellationToken)
    {
        // Output names that differ only in case, such as csv and CSV, are written once.
        var outputs = job.Outputs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var baseName = string.IsNullOrWhiteSpace(job.OutputName) ? job.Name : job.OutputName;
        // All outputs of one run share this local-time stamp, so their files differ only by
        // extension.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var files = new List<string>();
        progress?.Report(new JobProgress { Stage = JobProgressStage.WritingOutputs, Total = outputs.Count });

        foreach (var output in outputs)
        {
            try
            {
                // A null extension means the output is not built in. The file extension is then
                // the lower-cased output name, so a plugin output Parquet writes
                // baseName_stamp.parquet.
                var extension = OutputWriters.Extension(output);
                var path = Path.Combine(runFolder, $"{baseName}_{stamp}.{extension ?? output.ToLowerInvariant()}");
                if (extension is not null)
                {
                    await OutputWriters.WriteAsync(output, data, job.Name, path, cancellationToken);
                }
                else
                {
                    var plugin = plugins.Outputs.FirstOrDefault(p => string.Equals(OutputNameOf(p), output, StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidOperationException($"There is no output {output}; the outputs are {string.Join(", ", AvailableOutputNames)}.");
                    await PluginRunner.WriteOutputAsync(plugin, job, data, path, cancellationToken);
                }
                // Only outputs that were written are added, so a failed output is neither copied
                // nor delivered.
                files.Add(path);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                result.FailedOutputs.Add($"{output}: {ex.Message}");
            }
            progress?.Report(new JobProgress { Stage = JobProgressStage.OutputFinished });
        }
        return files;
    }

    /// <summary>Copies the files into the folder; returns the copies.</summary>
    private static List<string> CopyFiles(List<string> files, string directory, JobRunResult result)
    {
        var copies = new List<string>();
        try
        {
            // The first failing copy ends the loop; the copies made up to then are still returned.
            Directory.CreateDirectory(directory);
            foreach (var file in files)
            {
                // GetFullPath makes the reported copies absolute even for a relative directory; an
                // existing file of the same name is overwritten.
                var copy = Path.Combine(Path.GetFullPath(directory), Path.GetFileName(file));
                File.Copy(file, copy, true);
                copies.Add(copy);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            result.FailedOutputs.Add($"copy to {directory}: {ex.Message}");
        }
        return copies;
    }

    private async Task DeliverAsync(Job job, IConfigurationStore store, DeliveryRequest request, JobRunResult result,
        IProgress<JobProgress>? progress, CancellationToken cancellationToken)
    {
        progress?.Report(new JobProgress { Stage = JobProgressStage.Delivering, Total = job.Targets.Count });
        // Targets are delivered one after another in the job's order. An unknown target name makes
        // GetTarget throw FileNotFoundException, which is recorded as a TargetResult carrying the
        // message.
        foreach (var name in job.Targets)
        {
            TargetResult delivered;
            try
            {
                delivered = await delivery.DeliverAsync(store.GetTarget(name), request, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                delivered = new TargetResult { TargetName = name, Message = ex.Message };
            }
            result.TargetResults.Add(delivered);
            progress?.Report(new JobProgress { Stage = JobProgressStage.TargetFinished });
        }
    }
}
