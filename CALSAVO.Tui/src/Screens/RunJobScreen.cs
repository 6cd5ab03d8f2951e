/*
 * Lets the user pick a job from the configuration and run it, optionally through a form for output
 * folder, parallelism and review, and then shows its outcome. The job runs on a thread-pool task
 * while this thread polls in a loop, redrawing progress about every 100 ms and reading keys.
 * Progress reports are applied straight to a shared Progress object under a lock, and rendering
 * reads it under the same lock. Review before delivery works through two TaskCompletionSources:
 * the engine's callback completes one with the merged table and waits on the other, which the UI
 * loop completes after the user answers. After the run, a result menu offers the data, the failed
 * databases, the output files and a rerun.
 */
using System.Data;
using CALSAVO.Core;
using CALSAVO.Core.Models;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Services;
using CALSAVO.Tui.Framework;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CALSAVO.Tui.Screens;

/// <summary>
/// Lanza un trabajo de la configuración: pide las opciones de ejecución, muestra el
/// progreso mientras consulta las bases de datos y el resultado al terminar.
/// </summary>
internal sealed class RunJobScreen
{
    private readonly CalsavoSession _session;
    private readonly JobRunner _runner;
    /// <summary>
    /// Kept as a field so the list selection survives each pass of the loop in RunAsync and each
    /// return from a run.
    /// </summary>
    private readonly ListState _state = new();

    public RunJobScreen(CalsavoSession session, JobRunner runner)
    {
        _session = session;
        _runner = runner;
    }

    public async Task RunAsync()
    {
        while (true)
        {
            // Re-read on every pass, so the list reflects the configuration as it stands after the
            // previous run, sorted by name without regard to case.
            var jobs = _session.Configuration.GetAllJobs().OrderBy(j => j.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Each job becomes four escaped cells. A null DatabaseListNames shows as an empty
            // cell, and a job with no targets shows "screen only".
            var (action, job) = Views.List("Run a job", _state,
                new[] { "Job", "Database lists", "Delivers to", "Description" }, jobs,
                j => new[]
                {
                    "[bold]" + Ui.Escape(j.Name) + "[/]",
                    Ui.Escape(string.Join(", ", j.DatabaseListNames ?? new List<string>())),
                    j.Targets.Count == 0 ? "[grey]screen only[/]" : Ui.Escape(string.Join(", ", j.Targets)),
                    "[grey]" + Ui.Escape(j.Description) + "[/]",
                },
                new[] { new ListAction('o', "options", "Run with options") },
                empty: "There are no jobs yet, add one under Jobs (5).");

            // The two run actions use job!, assuming the list returns a job with them; any other
            // action just redraws the list.
            switch (action)
            {
                case "back": return;
                case "open": await RunJobAsync(job!); break;
                case "options": await RunJobAsync(job!, askOptions: true); break;
            }
        }
    }

    public async Task RunJobAsync(Job job, bool askOptions = false)
    {
        // Both flags are set for every run from this screen, and review stays off unless the
        // options form turns it on.
        var options = new JobRunOptions { KeepData = true, AllowJobsWithoutTargets = true };
        bool review = false;

        if (askOptions)
        {
            var outputDirectory = new PathField("Output folder", null, directories: true)
            {
                Placeholder = "the output folder of the workspace",
                Hint = "Also keeps the files here, besides delivering them to the job's targets",
            };
            // Starts from the default parallelism in JobRunOptions and is bounded to 1–64.
            var parallelism = new NumberField("Parallel queries", options.MaxDegreeOfParallelism, 1, 64)
            {
                Hint = "Databases queried at the same time",
            };
            // Hidden for jobs without targets, so its value stays false and no review is ever
            // requested for them.
            var reviewField = new ToggleField("Review before delivery", false)
            {
                Visible = () => job.Targets.Count > 0,
                Hint = "Shows the merged result and asks before anything is delivered",
            };
            var form = new Form("Run › " + job.Name, outputDirectory, parallelism, reviewField)
            {
                SaveLabel = "Run",
            };
            // Backing out of the form runs nothing.
            if (!form.Edit())
            {
                return;
            }

            // An empty path becomes null rather than an empty string.
            options.OutputDirectory = outputDirectory.Value.Length == 0 ? null : outputDirectory.Value;
            options.MaxDegreeOfParallelism = parallelism.Number;
            review = reviewField.Value;
        }

        var result = await RunWithProgressAsync(job, options, review);
        // A null result means the run was cancelled or failed, and a flash message has already
        // been shown.
        if (result is not null)
        {
            ShowResult(result);
        }
    }

    /// <summary>
    /// Ejecuta el trabajo mostrando el avance en pantalla, con la posibilidad de
    /// cancelarlo; si se ha pedido revisión, pinta la tabla unida y espera la
    /// confirmación antes de dejar que el trabajo entregue nada.
    /// </summary>
    private async Task<JobRunResult?> RunWithProgressAsync(Job job, JobRunOptions options, bool review)
    {
        var progress = new Progress();
        // El ReviewBeforeDelivery vive en el motor y se ejecuta en un hilo de
        // trabajo, así que la conversación con la pantalla se hace con dos
        // tareas: una avisa de que hay algo que revisar y la otra lleva la
        // respuesta de vuelta.
        var reviewRequested = new TaskCompletionSource<DataTable>(TaskCreationOptions.RunContinuationsAsynchronously);
        // RunContinuationsAsynchronously keeps the engine's continuation after the awaited answer
        // from running inline on the UI thread that calls TrySetResult.
        var reviewAnswer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (review)
        {
            // The second argument is ignored. TrySetResult keeps the first table if the callback
            // is called again, and every call returns the same answer task.
            options.ReviewBeforeDelivery = (table, _) =>
            {
                reviewRequested.TrySetResult(table);
                return reviewAnswer.Task;
            };
        }

        // Unlike Progress<T>, this runs the handler on the worker thread that reports, which is
        // why it locks the object the UI thread reads while drawing.
        var reporter = new ImmediateProgress<JobProgress>(p =>
        {
            lock (progress)
            {
                switch (p.Stage)
                {
                    case JobProgressStage.CollectingDatabases:
                        progress.Databases = p.Total;
                        progress.Stage = "Querying databases";
                        break;
                    case JobProgressStage.DatabaseStarting: progress.Running++; break;
                    // Done counts failures as well as successes, so Done - Failed is the number of
                    // databases that succeeded; RowCount is added even when the database failed.
                    case JobProgressStage.DatabaseFinished:
                        progress.Running--;
                        progress.Done++;
                        progress.Rows += p.RowCount;
                        if (p.Error is not null)
                        {
                            progress.Failed++;
                            progress.Errors.Add($"{p.ServerName}/{p.DatabaseName}: {p.Error.Message}");
                        }
                        break;
                    case JobProgressStage.WritingOutputs:
                        progress.Outputs = p.Total;
                        progress.Stage = "Writing outputs";
                        break;
                    case JobProgressStage.OutputFinished: progress.OutputsDone++; break;
                    case JobProgressStage.AwaitingReview:
                        progress.Stage = "Waiting for your review";
                        break;
                    case JobProgressStage.Delivering:
                        progress.Targets = p.Total;
                        progress.Stage = "Delivering to targets";
                        break;
                    case JobProgressStage.TargetFinished: progress.TargetsDone++; break;
                }
            }
        });

        using var cts = new CancellationTokenSource();

        var started = DateTime.Now;
        // Task.Run moves the whole run off this thread, so the loop below starts polling even if
        // RunAsync does synchronous work before its first await.
        var task = Task.Run(() => _runner.RunAsync(job, options, reporter, cts.Token));

        int frame = 0;
        bool reviewHandled = false;
        // A pending review takes priority over redrawing, and reviewHandled makes sure the table
        // is shown only once per run.
        while (!task.IsCompleted)
        {
            if (reviewRequested.Task.IsCompleted && !reviewHandled)
            {
                reviewHandled = true;
                // Reading Result does not block here, because the task is already complete.
                var table = reviewRequested.Task.Result;
                // For example, 10 finished databases with 2 failures gives 8 in the header.
                int total = progress.Done - progress.Failed;
                var header = new Markup($"[bold]Review[/]: {table.Rows.Count} rows from {total} databases. Nothing has been delivered yet.");
                string action;
                try
                {
                    // Blocks until the user picks an action. Anything other than "deliver" is
                    // answered as false below.
                    action = Views.DataTable("Run › " + job.Name + " › Review", table, header,
                        [new ListAction('d', "deliver", "Deliver"),
                        new ListAction('x', "discard", "Discard")]);
                }
                catch (NavigateException)
                {
                    // Leaving the review for another section cancels the run, so it does not wait on in the background.
                    cts.Cancel();
                    // Answering false after cancelling releases the engine's wait on the review
                    // answer. The rethrow passes the navigation on to the caller.
                    reviewAnswer.TrySetResult(false);
                    Ui.Flash("Job " + job.Name + " cancelled, nothing was delivered", false);
                    throw;
                }
                reviewAnswer.TrySetResult(action == "deliver");
            }
            else
            {
                Ui.Show("Run › " + job.Name, RenderProgress(job, progress, frame++, DateTime.Now - started),
                    ("Esc", "Cancel"));
                // The 100 ms timeout sets the redraw rate, and frame advances once per redraw to
                // move the spinner.
                var key = Ui.WaitKey(TimeSpan.FromMilliseconds(100));
                if (key is { Key: ConsoleKey.Escape } or { Key: ConsoleKey.C, Modifiers: ConsoleModifiers.Control })
                {
                    // Declining the confirmation lets the run go on. Answering the review false as
                    // well covers a run that asks for review after being cancelled.
                    if (Views.Confirm("Cancel job " + job.Name + "?", defaultYes: false))
                    {
                        cts.Cancel();
                        reviewAnswer.TrySetResult(false);
                    }
                }
            }
        }

        try
        {
            // Awaiting rethrows whatever the run threw. Cancellation and any other exception each
            // end in a flash message and a null result.
            return await task;
        }
        catch (OperationCanceledException)
        {
            Ui.Flash("Job " + job.Name + " cancelled", false);
            return null;
        }
        catch (Exception ex)
        {
            Ui.Flash("Job " + job.Name + " failed: " + ex.Message, false);
            return null;
        }
    }

    private static IRenderable RenderProgress(Job job, Progress progress, int frame, TimeSpan elapsed)
    {
        // Same lock as the reporter, so the numbers drawn in one frame are consistent with each
        // other.
        lock (progress)
        {
            var grid = new Grid()
                .AddColumn(new GridColumn().NoWrap().PadRight(2))
                .AddColumn(new GridColumn().NoWrap().PadRight(2))
                .AddColumn(new GridColumn().NoWrap());
            grid.AddRow(new Markup("[grey]Databases[/]"), Bar(progress.Done, progress.Databases),
                new Markup($"{progress.Done}/{progress.Databases}"
                    + (progress.Running > 0 ? $" [grey]({progress.Running} running)[/]" : string.Empty)
                    + (progress.Failed > 0 ? $" [red]{progress.Failed} failed[/]" : string.Empty)));
            // The Outputs and Targets rows appear only once their stage has reported a total above
            // zero.
            if (progress.Outputs > 0)
            {
                grid.AddRow(new Markup("[grey]Outputs[/]"), Bar(progress.OutputsDone, progress.Outputs),
                    new Markup($"{progress.OutputsDone}/{progress.Outputs}"));
            }
            if (progress.Targets > 0)
            {
                grid.AddRow(new Markup("[grey]Targets[/]"), Bar(progress.TargetsDone, progress.Targets),
                    new Markup($"{progress.TargetsDone}/{progress.Targets}"));
            }

            var rows = new List<IRenderable>
            {
                new Markup($"[deepskyblue1]{Views.SpinnerFrame(frame)}[/] [bold]{Ui.Escape(progress.Stage)}[/] [grey]{elapsed:mm\\:ss}, {progress.Rows} rows so far[/]"),
                Text.Empty,
                grid,
            };
            if (progress.Errors.Count > 0)
            {
                rows.Add(Text.Empty);
                // Only the 8 most recent errors are listed, so the screen does not grow without
                // limit.
                rows.AddRange(progress.Errors.TakeLast(8).Select(e => new Markup("[red]✗[/] " + Ui.Escape(e))));
            }
            return new Rows(rows);
        }
    }

    private static IRenderable Bar(int value, int max)
    {
        const int width = 30;
        // The fraction is capped at 1, and a zero max gives an empty bar. For example, 7 of 20
        // gives 30 × 0.35 = 10.5, which Math.Round's default to-even rounding makes 10.
        int filled = max <= 0 ? 0 : (int)Math.Round(width * Math.Min(1.0, (double)value / max));
        return new Markup($"[deepskyblue1]{new string('━', filled)}[/][grey23]{new string('━', width - filled)}[/]");
    }

    // -- Resultado -------------------------------------------------------------

    private void ShowResult(JobRunResult result)
    {
        var job = result.Job;
        while (true)
        {
            // Rebuilt on each pass, so after "Run again" the entries describe the new result.
            var options = new List<(string Label, string Tag)>();
            if (result.Data is not null && result.Data.Rows.Count > 0)
            {
                options.Add(($"View the result ({result.Data.Rows.Count} rows)", "view"));
            }
            var failed = result.DatabaseResults.Where(r => r.Exception is not null).ToList();
            if (failed.Count > 0)
            {
                options.Add(($"Failed databases ({failed.Count})", "failed"));
            }
            if (Shell.HasDesktop)
            {
                // Tags carry a "file:" prefix, which the default branch strips with choice[5..]
                // before opening the path.
                options.AddRange(result.OutputFiles.Select(f => ("Open " + Ui.Escape(Path.GetFileName(f)), "file:" + f)));
            }
            options.Add(("Run again", "again"));

            var choice = Views.Menu("Run › " + job.Name + " › Result", Summary(result), options);
            // A null choice leaves the result screen.
            if (choice is null)
            {
                return;
            }

            switch (choice)
            {
                case "view":
                    Views.DataTable("Run › " + job.Name + " › Result", result.Data, null, []);
                    break;
                case "failed":
                    Views.List("Run › " + job.Name + " › Failed databases", new ListState(),
                        new[] { "Server", "Database", "Error" }, failed,
                        f => new[] { Ui.Escape(f.ServerName), Ui.Escape(f.DatabaseName), "[red]" + Ui.Escape(f.Exception!.Message) + "[/]" },
                        []);
                    break;
                case "again":
                    {
                        // The rerun uses fresh default options without review, so output folder
                        // and parallelism chosen in the form are not reused. It blocks this thread
                        // until the run completes.
                        var again = RunWithProgressAsync(job, new JobRunOptions { KeepData = true, AllowJobsWithoutTargets = true }, false)
                            .GetAwaiter().GetResult();
                        if (again is null)
                        {
                            // A cancelled or failed rerun leaves the result screen rather than
                            // showing the previous result again.
                            return;
                        }
                        result = again;
                        break;
                    }
                default:
                    if (choice.StartsWith("file:"))
                    {
                        Shell.Open(choice[5..]);
                    }
                    break;
            }
        }
    }

    private static IRenderable Summary(JobRunResult result)
    {
        int failed = result.FailedCount;
        // Counts only the databases that succeeded, matching the number used in the review header.
        int databases = result.DatabaseResults.Count - failed;
        var rows = new List<IRenderable>
        {
            new Markup((result.Succeeded ? "[green]✓ Done[/]" : "[yellow]! Done with errors[/]")
                + $" in {result.Duration:hh\\:mm\\:ss}: [bold]{result.TotalRows}[/] rows from [bold]{databases}[/] databases"
                + (failed > 0 ? $", [red]{failed} failed[/]" : string.Empty)),
            Text.Empty,
        };
        foreach (var warning in result.Warnings)
        {
            rows.Add(new Markup("[yellow]![/] " + Ui.Escape(warning)));
        }
        foreach (var output in result.FailedOutputs)
        {
            rows.Add(new Markup("[red]✗ Output failed:[/] " + Ui.Escape(output)));
        }
        foreach (var file in result.OutputFiles)
        {
            rows.Add(new Markup("[grey]File[/]    " + Ui.Escape(file)));
        }
        foreach (var target in result.TargetResults)
        {
            rows.Add(target.Succeeded
                ? new Markup("[green]✓[/] [bold]" + Ui.Escape(target.TargetName) + "[/]: " + Ui.Escape(target.Message))
                : new Markup("[red]✗ " + Ui.Escape(target.TargetName) + ":[/] " + Ui.Escape(target.Message)));
        }
        // A discarded delivery is reported in place of the screen-only note, never together with
        // it.
        if (result.DeliveryDiscarded)
        {
            rows.Add(new Markup("[yellow]Result discarded, nothing was delivered[/]"));
        }
        else if (result.ScreenOnly)
        {
            rows.Add(new Markup("[grey]The job has no targets, the result is only shown here.[/]"));
        }
        return new Rows(rows);
    }

    /// <summary>
    /// Plain fields with no synchronisation of their own; every read and write goes through lock on
    /// the instance.
    /// </summary>
    private sealed class Progress
    {
        public int Databases;
        public int Done;
        public int Running;
        public int Failed;
        public int Rows;
        public int Outputs;
        public int OutputsDone;
        public int Targets;
        public int TargetsDone;
        /// <summary>
        /// Shown until the first CollectingDatabases report replaces it.
        /// </summary>
        public string Stage = "Resolving databases";
        public List<string> Errors { get; } = new();
    }

    /// <summary>Progreso que entrega los avisos en el hilo que los envía.</summary>
    private sealed class ImmediateProgress<T> : IProgress<T>
    {
        private readonly Action<T> _handler;
        public ImmediateProgress(Action<T> handler) => _handler = handler;
        /// <summary>
        /// The handler runs inline inside the engine's call, so it has to stay short; the one used
        /// here only updates counters under a lock.
        /// </summary>
        public void Report(T value) => _handler(value);
    }
}
