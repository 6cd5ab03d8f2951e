/*
 * Runs the workspace's scheduled jobs in a single loop that reloads job definitions, starts due
 * jobs in the background, then sleeps until the earliest next run or the next reload. The loop
 * owns all of the job and run state, and the dictionaries are only touched from that loop and from
 * shutdown. Each run re-reads its job through a fresh scope whose working directory is set to the
 * workspace. On stop, the loop exits and waits for the runs that are still active. Those runs
 * receive the same stopping token, so they can cancel.
 */
using Cronos;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using CALSAVO.Core;
using CALSAVO.Core.Models;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Scheduling;
using CALSAVO.Core.Services;

namespace CALSAVO.Agent;

/// <summary>
/// Background service that runs in calsavo-agent (as a Windows service or systemd unit) and triggers
/// the jobs of the workspace whose cron schedule ("Schedule") has come due.
/// The jobs are re-read from the .calsavo folder every refresh interval so changes need no restart.
/// </summary>
public class JobSchedulerService(
    IServiceScopeFactory scopeFactory,
    IOptions<AgentOptions> options,
    ILogger<JobSchedulerService> logger,
    TimeProvider? time = null) : BackgroundService
{
    private const string CALSAVO_DIRECTORY_NAME = ".calsavo";

    private readonly IServiceScopeFactory _scopeFactory = scopeFactory;
    private readonly AgentOptions _options = options.Value;
    private readonly ILogger<JobSchedulerService> _logger = logger;
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    /// <summary>
    /// FindSystemTimeZoneById throws for an unknown id, so a bad TimeZone setting fails
    /// construction of the service rather than the first run.
    /// </summary>
    private readonly TimeZoneInfo _timeZone = string.IsNullOrWhiteSpace(options.Value.TimeZone)
        ? TimeZoneInfo.Local
        : TimeZoneInfo.FindSystemTimeZoneById(options.Value.TimeZone);

    /// <summary>
    /// Maps each job name to its parsed schedule and next due time. Lookups ignore case, so job
    /// names that differ only in case count as one job.
    /// </summary>
    private readonly Dictionary<string, ScheduledJob> _jobs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the run task of each job name, which lets StartRun skip overlapping runs and lets
    /// shutdown wait for active runs.
    /// </summary>
    private readonly Dictionary<string, Task> _running = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Remembers the schedule text that was last reported as invalid per job, so the same error is
    /// logged once rather than on every refresh.
    /// </summary>
    private readonly Dictionary<string, string> _reportedInvalidSchedules = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the last workspace error message, so that a repeated failure is logged once and
    /// recovery can be announced.
    /// </summary>
    private string? _reportedWorkspaceError;

    private string Workspace => _options.Workspace!;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "CALSAVO Agent started for workspace {Workspace}, schedules in time zone {TimeZone}, refresh every {RefreshInterval}",
            Workspace, _timeZone.Id, _options.RefreshInterval);

        // MinValue makes the first pass of the loop load the jobs at once.
        var nextRefresh = DateTimeOffset.MinValue;

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var now = _time.GetUtcNow();

                if (now >= nextRefresh)
                {
                    Refresh(now);
                    nextRefresh = now + _options.RefreshInterval;
                }

                RemoveFinishedRuns();

                // Only NextRun on the record is changed here, not the dictionary itself, so
                // changing it while enumerating is allowed.
                foreach (var (name, job) in _jobs)
                {
                    if (job.NextRun is { } nextRun && nextRun <= now)
                    {
                        StartRun(name, stoppingToken);
                        // The next occurrence is computed from now and excludes now, so a job
                        // fires once per wakeup. If the loop wakes late, occurrences that were
                        // skipped meanwhile are not caught up.
                        job.NextRun = job.Expression.GetNextOccurrence(now, _timeZone, inclusive: false);
                        LogNextRun(name, job);
                    }
                }

                // The earliest of all pending runs and the next refresh. Jobs whose NextRun is
                // null never fire again and are ignored here.
                var nextWakeup = _jobs.Values
                    .Where(j => j.NextRun.HasValue)
                    .Select(j => j.NextRun!.Value)
                    .Append(nextRefresh)
                    .Min();

                var delay = nextWakeup - _time.GetUtcNow();

                // A zero or negative delay means something is already due, so the loop runs again
                // at once.
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay, _time, stoppingToken);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }

        // Finished runs are dropped first, so the log lists only the jobs that are really still
        // active.
        RemoveFinishedRuns();

        if (_running.Count > 0)
        {
            _logger.LogInformation("Waiting for {Count} running job(s) to stop: {Jobs}", _running.Count,
                string.Join(", ", _running.Keys));

            await Task.WhenAll(_running.Values);
        }

        _logger.LogInformation("CALSAVO Agent stopped");
    }

    private void Refresh(DateTimeOffset now)
    {
        Job[] jobs;

        try
        {
            // A missing folder is turned into an InvalidOperationException so it follows the same
            // retry and log-once path as read errors.
            if (!Directory.Exists(Path.Combine(Workspace, CALSAVO_DIRECTORY_NAME)))
            {
                throw new InvalidOperationException($"\"{Workspace}\" is not a CALSAVO workspace (.calsavo folder not found). " +
                    $"Create it with \"calsavo init\" or fix {AgentOptions.SECTION}:Workspace setting");
            }

            using var scope = CreateWorkspaceScope();

            jobs = scope.ServiceProvider.GetRequiredService<CalsavoSession>().Configuration.GetAllJobs();
        }
        catch (Exception ex)
        {
            if (_reportedWorkspaceError != ex.Message)
            {
                // The message of an InvalidOperationException is self-explanatory, so it is logged
                // without the stack trace, while other errors keep it.
                _logger.LogError(ex is InvalidOperationException ? null : ex,
                    "Could not read jobs from workspace {Workspace}, retrying every {RefreshInterval}: {Error}",
                    Workspace, _options.RefreshInterval, ex.Message);

                _reportedWorkspaceError = ex.Message;
            }

            // On failure the jobs that were loaded earlier are left untouched and keep firing
            // until the workspace can be read again.
            return;
        }

        if (_reportedWorkspaceError is not null)
        {
            _logger.LogInformation("Workspace {Workspace} is readable again", Workspace);
            _reportedWorkspaceError = null;
        }

        var scheduledNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var job in jobs.Where(j => !string.IsNullOrWhiteSpace(j.Schedule)))
        {
            // Trimming before the comparison means that whitespace-only edits are not treated as a
            // schedule change.
            var schedule = job.Schedule!.Trim();

            scheduledNames.Add(job.Name);

            // An unchanged schedule keeps its existing NextRun. Recomputing it would push back a
            // run that is about to come due.
            if (_jobs.TryGetValue(job.Name, out var current) && current.Schedule == schedule)
            {
                continue;
            }

            CronExpression? expression;

            try
            {
                expression = JobSchedule.Parse(schedule);
            }
            catch (FormatException ex)
            {
                // A job whose new schedule is invalid stops firing, rather than keeping its old
                // schedule.
                _jobs.Remove(job.Name);

                if (!_reportedInvalidSchedules.TryGetValue(job.Name, out var reportedSchedule) ||
                    reportedSchedule != schedule)
                {
                    _logger.LogError("Job {Job} is not scheduled: {Error}", job.Name, ex.Message);
                    _reportedInvalidSchedules[job.Name] = schedule;
                }

                continue;
            }

            _reportedInvalidSchedules.Remove(job.Name);

            var scheduled = new ScheduledJob(schedule, expression)
            {
                NextRun = expression.GetNextOccurrence(now, _timeZone, inclusive: false)
            };

            _jobs[job.Name] = scheduled;

            _logger.LogInformation(current is null
                ? "Job {Job} scheduled with \"{Schedule}\""
                : "Job {Job} schedule changed to \"{Schedule}\"", job.Name, schedule);

            LogNextRun(job.Name, scheduled);
        }

        // Drops jobs that were deleted or whose schedule was cleared, since neither case added
        // them to scheduledNames. ToList lets the loop remove from the dictionary it reads.
        foreach (var name in _jobs.Keys.Where(n => !scheduledNames.Contains(n)).ToList())
        {
            _jobs.Remove(name);
            _logger.LogInformation("Job {Job} is no longer scheduled", name);
        }

        // Forgets invalid-schedule reports for jobs that are gone, so they are reported again if
        // the job returns with the same bad text.
        foreach (var name in _reportedInvalidSchedules.Keys.Where(n => !scheduledNames.Contains(n)).ToList())
        {
            _reportedInvalidSchedules.Remove(name);
        }
    }

    private void LogNextRun(string name, ScheduledJob job)
    {
        if (job.NextRun is null)
        {
            _logger.LogWarning("Job {Job} schedule \"{Schedule}\" never fires again", name, job.Schedule);
            return;
        }

        // NextRun is in UTC and is converted to the schedule's time zone, so the logged time
        // matches the cron expression.
        var nextRun = TimeZoneInfo.ConvertTime(job.NextRun.Value, _timeZone);

        _logger.LogInformation("Job {Job} next run at {NextRun}", name, nextRun.ToString("yyyy-MM-dd HH:mm zzz"));
    }

    private void RemoveFinishedRuns()
    {
        foreach (var name in _running.Where(r => r.Value.IsCompleted).Select(r => r.Key).ToList())
        {
            _running.Remove(name);
        }
    }

    internal Task[] RunningJobs() => [.. _running.Values];

    private void StartRun(string name, CancellationToken stoppingToken)
    {
        // A run that is still active from the previous occurrence causes this occurrence to be
        // skipped rather than queued.
        if (_running.TryGetValue(name, out var previous) && !previous.IsCompleted)
        {
            _logger.LogWarning("Job {Job} is still running from previous schedule, this run is skipped", name);
            return;
        }

        // Task.Run gets CancellationToken.None so that the task always starts. Stopping is handled
        // inside RunJobAsync through stoppingToken.
        _running[name] = Task.Run(() => RunJobAsync(name, stoppingToken), CancellationToken.None);
    }

    private async Task RunJobAsync(string name, CancellationToken stoppingToken)
    {
        try
        {
            using var scope = CreateWorkspaceScope();

            var session = scope.ServiceProvider.GetRequiredService<CalsavoSession>();
            var runner = scope.ServiceProvider.GetRequiredService<JobRunner>();

            Job job;

            try
            {
                // The job is read again at run time, so the run uses the current file content. A
                // file deleted after the last refresh is reported here instead.
                job = session.Configuration.GetJob(name);
            }
            catch (FileNotFoundException)
            {
                _logger.LogError("Job {Job} was not run, it does not exist anymore", name);
                return;
            }

            var runOptions = new JobRunOptions
            {
                OutputDirectory = _options.OutputDirectory,
                MaxDegreeOfParallelism = Math.Max(1, _options.MaxDegreeOfParallelism)
            };

            _logger.LogInformation("Job {Job} started", name);

            var result = await runner.RunAsync(job, runOptions, cancellationToken: stoppingToken);

            foreach (var failed in result.DatabaseResults.Where(r => r.Exception is not null))
            {
                _logger.LogWarning("Job {Job} failed on {Server}/{Database}: {Error}",
                    name, failed.ServerName, failed.DatabaseName, failed.Exception!.Message);
            }

            foreach (var warning in result.Warnings)
            {
                _logger.LogWarning("Job {Job}: {Warning}", name, warning);
            }

            foreach (var target in result.TargetResults)
            {
                if (target.Succeeded)
                {
                    _logger.LogInformation("Job {Job} delivered to target {Target}: {Message}", name,
                        target.TargetName, target.Message);
                }
                else
                {
                    _logger.LogError("Job {Job} delivery to target {Target} failed: {Message}", name,
                        target.TargetName, target.Message);
                }
            }

            // For example, 10 database results with 2 failed logs 8 succeeded.
            var succeeded = result.DatabaseResults.Count - result.FailedCount;

            _logger.Log(result.Succeeded ? LogLevel.Information : LogLevel.Warning,
                "Job {Job} finished in {Duration}: {Rows} rows from {Succeeded} database(s), {Failed} failed, " +
                "{FailedTargets} target(s) failed", name, result.Duration.ToString(@"hh\:mm\:ss"),
                result.TotalRows, succeeded, result.FailedCount, result.FailedTargetCount);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            _logger.LogWarning("Job {Job} was cancelled because agent is stopping", name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Job {Job} failed: {Error}", name, ex.Message);
        }
    }

    private IServiceScope CreateWorkspaceScope()
    {
        var scope = _scopeFactory.CreateScope();

        // CalsavoSession and JobRunner are resolved from the scope only after this assignment, so
        // they see the workspace as their working directory.
        scope.ServiceProvider.GetRequiredService<CalsavoContext>().WorkingDirectory = Workspace;

        return scope;
    }

    private sealed record ScheduledJob(string Schedule, CronExpression Expression)
    {
        /// <summary>
        /// A null value means the expression has no further occurrence. The job then stays loaded
        /// but never fires.
        /// </summary>
        public DateTimeOffset? NextRun { get; set; }
    }
}
