/*
 * Runs a saved job through the Run Job page's view model on the headless UI thread. Setup reuses
 * PageTests.Setup, adds a query, a list matching both shop files and job items, then navigates the
 * page to that job. Each test awaits RunJobCommand and checks the per-database rows, the merged
 * table and delivery.
 */
using Avalonia.Headless.XUnit;
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Services;
using CALSAVO.Gui.Models;
using CALSAVO.Gui.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CALSAVO.Gui.Tests;

[Collection("Environment")]
public class RunJobTests
{
    /// <summary>The workspace of <see cref="PageTests.Setup"/> with a list of both shop files and job "items".</summary>
    private static RunJobViewModel Setup(TempEnvironment env)
    {
        var (provider, workspace) = PageTests.Setup(env);
        // "select id from items" returns 2 rows from shop_a and 1 from shop_b, 3 in all.
        File.WriteAllText(Path.Combine(workspace, "queries", "items.sql"), "select id from items");

        var configuration = provider.GetRequiredService<CalsavoSession>().Configuration;
        configuration.AddOrUpdateDatabaseList(new DatabaseList { Name = "all", Server = "shops", Type = DatabaseList.FilterType.Regex, Filter = "shop_.*" });
        configuration.AddOrUpdateJob(new Job { Name = "items", QueryFilePath = "items.sql", DatabaseListNames = ["all"], Outputs = ["CSV"], Targets = ["output"] });

        var page = provider.GetRequiredService<RunJobViewModel>();
        // Navigating with the job name loads that job into SelectedJob before any run.
        page.OnNavigatedTo("items");
        return page;
    }

    [AvaloniaFact]
    public async Task Runs_the_job_on_every_database_and_delivers_it()
    {
        using var env = new TempEnvironment();
        var page = Setup(env);

        await page.RunJobCommand.ExecuteAsync(null);

        Assert.Null(page.ErrorMessage);
        Assert.True(page.IsSuccess, page.StatusText);
        Assert.Equal(new[] { "shop_a.db", "shop_b.db" }, page.DatabaseItems.Select(d => d.DatabaseName).Order());
        Assert.All(page.DatabaseItems, d => Assert.Equal(DatabaseRunStatus.Succeeded, d.Status));
        // 3 rows: 2 from shop_a plus 1 from shop_b.
        Assert.Equal(3, page.ResultTable!.Rows.Count);
        // The single target, output, succeeds and writes items_*.csv into the workspace's output
        // folder.
        Assert.True(Assert.Single(page.TargetResults).Succeeded);
        Assert.Single(Directory.GetFiles(Path.Combine(env.Root, "ws", "output"), "items_*.csv"));
    }

    [AvaloniaFact]
    public async Task A_list_that_cannot_be_read_is_a_failed_row_with_its_message()
    {
        using var env = new TempEnvironment();
        var page = Setup(env);
        // A second store on the same workspace folder writes the locked server and its list to
        // disk, while the page's SelectedJob has the list name added directly.
        var configuration = new YamlConfigurationStore(Path.Combine(env.Root, "ws"));
        // The secret gui-test-missing is set nowhere, so reading this list fails.
        configuration.AddOrUpdateDatabaseServer(new DatabaseServer { Name = "locked", ServerType = DatabaseServer.DatabaseServerType.POSTGRESQL, ConnectionString = "Host=127.0.0.1;Password={secret:gui-test-missing}" });
        configuration.AddOrUpdateDatabaseList(new DatabaseList { Name = "mydbs", Server = "locked", Type = DatabaseList.FilterType.Regex, Filter = "." });
        page.SelectedJob!.DatabaseListNames.Add("mydbs");

        await page.RunJobCommand.ExecuteAsync(null);

        var failed = Assert.Single(page.DatabaseItems, d => d.Status == DatabaseRunStatus.Failed);
        // A list that cannot be read becomes one Failed row named (list mydbs), whose error names
        // the secret.
        Assert.Equal("(list mydbs)", failed.DatabaseName);
        Assert.Contains("gui-test-missing", failed.Error);
        Assert.Contains("1 failed", page.StatusText);
    }

    [AvaloniaFact]
    public async Task Review_shows_the_result_and_discard_delivers_nothing()
    {
        using var env = new TempEnvironment();
        var page = Setup(env);
        // The run pauses after the query with IsAwaitingDelivery true, waiting for a decision on
        // delivery.
        page.PreviewBeforeDeliver = true;

        var run = page.RunJobCommand.ExecuteAsync(null);
        // Polls every 20 ms and also stops if the run has already finished, so the loop cannot
        // spin forever.
        while (!page.IsAwaitingDelivery && !run.IsCompleted)
        {
            await Task.Delay(20);
        }
        Assert.Equal(3, page.ResultTable!.Rows.Count);
        // Discard lets the pending run finish without delivering anything.
        page.DiscardCommand.Execute(null);
        await run;

        Assert.Contains("discarded", page.StatusText);
        Assert.Empty(page.TargetResults);
        // The output folder may not exist at all; either way it must hold no files.
        Assert.False(Directory.Exists(Path.Combine(env.Root, "ws", "output")) &&
                     Directory.EnumerateFiles(Path.Combine(env.Root, "ws", "output")).Any());
    }
}
