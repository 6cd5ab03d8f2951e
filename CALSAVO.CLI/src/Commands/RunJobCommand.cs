/*
 * Runs one configured job from the command line, shows live progress bars, and can pause so the
 * user reviews the result before it is delivered. ExecuteAsync looks up the job, ties Ctrl+C to a
 * cancellation token, and starts JobRunner on a worker task inside a Spectre progress display.
 * Progress reports update the bars under a shared lock. In review mode, the runner's callback
 * hands over its table through one TaskCompletionSource and waits on a second one; the display
 * closes, the table and a prompt are shown, and the answer lets the run go on. Exit codes are 0 on
 * success, 1 for an unknown job or a failed run, 2 for a cancelled run and 3 for a run that
 * finished with failures.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using CALSAVO.Core;
using CALSAVO.Core.Models;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Services;
using CALSAVO.Core.Targets;
using CALSAVO.CLI.Settings;
using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Commands;

internal class RunJobCommand : AsyncCommand<RunJobSettings>
{
    private readonly CalsavoSession _calsavoSession;
    private readonly JobRunner _jobRunner;

    public RunJobCommand(CalsavoSession calsavoSession, JobRunner jobRunner)
    {
        _calsavoSession = calsavoSession;
        _jobRunner = jobRunner;
    }

    public override async Task<int> ExecuteAsync([NotNull] CommandContext context, [NotNull] RunJobSettings settings)
    {
        CALSAVO.Core.Models.Configuration.Job job;
        try
        {
            // GetJob signals an unknown name with FileNotFoundException, which becomes exit code 1
            // with a hint instead of an unhandled exception.
            job = _calsavoSession.Configuration.GetJob(settings.Name);
        }
        catch (FileNotFoundException)
        {
            AnsiConsole.MarkupLine($"[red]Job \"{Markup.Escape(settings.Name)}\" does not exist![/] Use 'calsavo list jobs' to see available jobs.");
            return 1;
        }

        using var cts = new CancellationTokenSource();
        // Setting args.Cancel keeps the process alive, so the token can stop the runner and the
        // catch below can report code 2. The finally block unhooks the handler so it does not
        // outlive this command.
        ConsoleCancelEventHandler onCancel = (_, args) =>
        {
            args.Cancel = true;
            cts.Cancel();
        };
        Console.CancelKeyPress += onCancel;

        // These are two one-shot handshakes: the review callback completes reviewRequested with
        // the table and then awaits reviewAnswer. RunContinuationsAsynchronously stops the
        // runner's continuation from running inline on the thread that sets the answer.
        var reviewRequested = new TaskCompletionSource<DataTable>(TaskCreationOptions.RunContinuationsAsynchronously);
        var reviewAnswer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        var options = new JobRunOptions
        {
            OutputDirectory = settings.OutputDirectory,
            MaxDegreeOfParallelism = settings.Parallel,
            // A result with no targets has no delivery step and no other way out of the table,
            // so keep the reader under it
            KeepData = settings.Show || settings.Review || job.Targets.Count == 0,
            AllowJobsWithoutTargets = true,
            ReviewBeforeDelivery = settings.Review
                ? (table, _) =>
                {
                    // TrySetResult ignores a repeated callback, so the first table stays the one
                    // shown, and every call gets the same answer task.
                    reviewRequested.TrySetResult(table);
                    return reviewAnswer.Task;
                }
                : null
        };

        AnsiConsole.MarkupLine($"Running job [blue]{Markup.Escape(job.Name)}[/]");

        // The progress lambda assigns run, and the review branch below awaits it again to resume
        // the same run.
        Task<JobRunResult> run = null;
        JobRunResult result;
        try
        {
            // The progress display owns the console, so it must end before the review table and
            // prompt can be written. The lambda returns null to say that a review request, not
            // completion, ended it.
            result = await AnsiConsole.Progress()
                .AutoClear(false)
                .Columns(new TaskDescriptionColumn(),
                    new ProgressBarColumn(),
                    new PercentageColumn(),
                    new ElapsedTimeColumn(),
                    new SpinnerColumn())
                .StartAsync(async ctx =>
                {
                    // The bar stays indeterminate until the runner reports how many databases it
                    // will query.
                    var databasesTask = ctx.AddTask("Resolving databases", true, 1).IsIndeterminate();
                    ProgressTask outputsTask = null;
                    ProgressTask targetsTask = null;
                    // Report runs the handler on whatever thread the runner calls it from, so the
                    // counters and bars are only touched under sync.
                    var sync = new object();
                    var running = 0;
                    var failed = 0;

                    var progress = new SyncProgress<JobProgress>(p =>
                    {
                        lock (sync)
                        {
                            switch (p.Stage)
                            {
                                case JobProgressStage.CollectingDatabases:
                                    databasesTask.IsIndeterminate(false);
                                    // Math.Max avoids a zero-length bar. With Total 0, MaxValue
                                    // becomes 1 and Value is set to 1, so the bar shows as
                                    // complete.
                                    databasesTask.MaxValue = Math.Max(1, p.Total);
                                    databasesTask.Description = $"Querying {p.Total} databases";
                                    if (p.Total == 0) databasesTask.Value = databasesTask.MaxValue;
                                    break;
                                case JobProgressStage.DatabaseStarting:
                                    running++;
                                    break;
                                case JobProgressStage.DatabaseFinished:
                                    running--;
                                    if (p.Error != null) failed++;
                                    databasesTask.Increment(1);
                                    // For example, 3 started and 1 finished with an error gives
                                    // "(2 running, 1 failed)".
                                    databasesTask.Description = $"Querying databases [grey]({running} running{(failed > 0 ? $", [red]{failed} failed[/]" : string.Empty)})[/]";
                                    break;
                                case JobProgressStage.WritingOutputs:
                                    // Each stage stops the previous bar and adds the next one. The
                                    // later bars stay null if their stage is never reported, hence
                                    // the null-conditional calls.
                                    databasesTask.StopTask();
                                    outputsTask = ctx.AddTask("Writing outputs", true, Math.Max(1, p.Total));
                                    break;
                                case JobProgressStage.OutputFinished:
                                    outputsTask?.Increment(1);
                                    break;
                                case JobProgressStage.Delivering:
                                    outputsTask?.StopTask();
                                    targetsTask = ctx.AddTask("Delivering to targets", true, Math.Max(1, p.Total));
                                    break;
                                case JobProgressStage.TargetFinished:
                                    targetsTask?.Increment(1);
                                    break;
                            }
                        }
                    });

                    // Task.Run keeps the runner off the progress loop, so the display keeps
                    // refreshing.
                    run = Task.Run(() => _jobRunner.RunAsync(job, options, progress, cts.Token));

                    // This returns when the run ends or when the runner asks for review; in the
                    // second case the run is still waiting on reviewAnswer.
                    await Task.WhenAny(run, reviewRequested.Task);

                    lock (sync)
                    {
                        databasesTask.StopTask();
                        outputsTask?.StopTask();
                        targetsTask?.StopTask();
                    }

                    // Awaiting a completed run gives its result or rethrows its exception,
                    // including OperationCanceledException, into the catches below.
                    return run.IsCompleted ? await run : null;
                });

            if (result == null)
            {
                var table = await reviewRequested.Task;
                ResultTable.Write(table);
                // The prompt defaults to false, so pressing Enter declines delivery.
                var deliver = AnsiConsole.Confirm($"Deliver the {table.Rows.Count} rows to the job's targets?", false);
                reviewAnswer.TrySetResult(deliver);
                // Awaiting run again brings any exception from the rest of the run into the same
                // catches.
                result = await run;
            }
        }
        catch (OperationCanceledException)
        {
            AnsiConsole.MarkupLine("[yellow]Job cancelled[/]");
            return 2;
        }
        catch (Exception ex)
        {
            // If the failure happened while the runner waits for an answer, for example while
            // writing the table or prompting, answering false releases it.
            reviewAnswer.TrySetResult(false);
            AnsiConsole.MarkupLine($"[red]Job failed:[/] {Markup.Escape(ex.Message)}");
            return 1;
        }
        finally
        {
            Console.CancelKeyPress -= onCancel;
        }

        // In review mode the table was already shown before the prompt, so it is not printed
        // twice. Otherwise it is printed only for Show or for a screen-only result.
        if (result.Data != null && !settings.Review)
        {
            if (settings.Show || result.ScreenOnly)
            {
                ResultTable.Write(result.Data);
            }
        }

        WriteSummary(result);

        // Code 3 tells a run that finished with failures apart from one that could not run (1) or
        // was cancelled (2).
        return result.Succeeded ? 0 : 3;
    }

    private static void WriteSummary(JobRunResult result)
    {
        // A database counts as failed when its result has an Exception. Later, 10 results with 2
        // exceptions report "rows from 8 databases, 2 failed".
        var failedDatabases = result.DatabaseResults.Where(r => r.Exception != null).ToList();

        if (failedDatabases.Count > 0)
        {
            var table = new Table().Border(TableBorder.Rounded).Title("[red]Failed databases[/]");
            table.AddColumn("Server");
            table.AddColumn("Database");
            table.AddColumn("Error");

            foreach (var database in failedDatabases)
            {
                // ServerName may be null and is shown as an empty cell.
                table.AddRow(
                    Markup.Escape(database.ServerName ?? string.Empty),
                    Markup.Escape(database.DatabaseName),
                    Markup.Escape(database.Exception.Message));
            }

            AnsiConsole.Write(table);
        }

        foreach (var warning in result.Warnings)
        {
            AnsiConsole.MarkupLine($"[yellow]Warning:[/] {Markup.Escape(warning)}");
        }

        foreach (var failed in result.FailedOutputs)
        {
            AnsiConsole.MarkupLine($"[red]Output failed:[/] {Markup.Escape(failed)}");
        }

        foreach (var outputFile in result.OutputFiles)
        {
            AnsiConsole.MarkupLine($"Output written to [blue]{Markup.Escape(outputFile)}[/]");
        }

        foreach (var target in result.TargetResults)
        {
            AnsiConsole.MarkupLine(target.Succeeded
                ? $"[green]Delivered[/] to target [blue]{Markup.Escape(target.TargetName)}[/]: {Markup.Escape(target.Message)}"
                : $"[red]Delivery to target {Markup.Escape(target.TargetName)} failed:[/] {Markup.Escape(target.Message)}");
        }

        if (result.DeliveryDiscarded)
        {
            AnsiConsole.MarkupLine("[yellow]Result discarded, nothing was delivered[/]");
        }
        else if (result.ScreenOnly)
        {
            AnsiConsole.MarkupLine("[grey]The job has no targets, the result is only shown here[/]");
        }

        var queriedDatabases = result.DatabaseResults.Count - failedDatabases.Count;
        var colour = result.Succeeded ? "green" : "yellow";

        // In the custom TimeSpan format the colons must be escaped, which the doubled backslashes
        // do in this regular string.
        AnsiConsole.MarkupLine($"[{colour}]Done[/] in {result.Duration:hh\\:mm\\:ss}: {result.TotalRows} rows from {queriedDatabases} databases" +
                               (failedDatabases.Count > 0 ? $", [red]{failedDatabases.Count} failed[/]" : string.Empty) +
                               (result.FailedTargetCount > 0 ? $", [red]{result.FailedTargetCount} target(s) failed[/]" : string.Empty));
    }

    /// <summary>
    /// Renders a DataTable on the console. Every cell is returned as markup, so all text must be
    /// escaped.
    /// </summary>
    private static class ResultTable
    {
        private const int MAX_ROWS = 1000;

        public static void Write(DataTable data)
        {
            var table = new Table { Border = TableBorder.Rounded };

            foreach (DataColumn column in data.Columns)
            {
                table.AddColumn(Markup.Escape(column.ColumnName));
            }

            // At most MAX_ROWS rows are rendered. With 2500 rows, the caption reads "First 1000 of
            // 2500 rows".
            foreach (DataRow row in data.Rows.Cast<DataRow>().Take(MAX_ROWS))
            {
                table.AddRow(row.ItemArray.Select(Format).ToArray());
            }

            if (data.Rows.Count > MAX_ROWS)
            {
                table.Caption($"[grey]First {MAX_ROWS} of {data.Rows.Count} rows, the output files have all of them[/]");
            }

            AnsiConsole.Write(table);
        }

        /// <summary>
        /// DateTime values at midnight print as a date only, and dates use the invariant culture
        /// while other formattable values use the current culture. Byte arrays show only their
        /// length, and null or DBNull shows a grey NULL.
        /// </summary>
        private static string Format(object value)
        {
            if (value == null || value is DBNull) return "[grey]NULL[/]";

            return value switch
            {
                DateTime dateTime => dateTime.ToString(dateTime.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                DateTimeOffset dateTimeOffset => dateTimeOffset.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture),
                byte[] bytes => $"[grey]({bytes.Length} bytes)[/]",
                IFormattable formattable => Markup.Escape(formattable.ToString(null, System.Globalization.CultureInfo.CurrentCulture)),
                _ => Markup.Escape(value.ToString() ?? string.Empty)
            };
        }
    }

    /// <summary>
    /// A synchronous IProgress, the shipped Progress&lt;T&gt; posts to the context and is unreliable in a CLI
    /// </summary>
    private sealed class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> _handler;

        public SyncProgress(Action<T> handler)
        {
            _handler = handler;
        }

        /// <summary>
        /// Report calls the handler inline on the caller's thread, with no marshalling.
        /// </summary>
        public void Report(T value) => _handler(value);
    }
}
