/*
 * Runs the targets screen against a real configuration held in a temporary folder. It saves a
 * webhook whose header names differ only in case, edits it through queued keys, and checks that
 * only the first header survives the save. The folder is deleted in the finally block even when an
 * assertion fails.
 */
using CALSAVO.Core;
using CALSAVO.Core.Extensions;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Tui.Framework;
using CALSAVO.Tui.Screens;
using Microsoft.Extensions.DependencyInjection;

namespace CALSAVO.Tui.Tests;

public class TargetsScreenTests
{
    [Fact]
    public async Task Editing_a_webhook_whose_header_names_differ_only_in_case_saves_the_first()
    {
        var root = Directory.CreateTempSubdirectory("calsavo-tui-").FullName;
        try
        {
            await using var services = new ServiceCollection().AddCalsavoCore().AddLogging().BuildServiceProvider();
            var session = services.GetRequiredService<CalsavoSession>();
            // The session points at the temporary folder before Init, so the configuration is
            // created under it.
            session.Context.WorkingDirectory = root;
            session.Configuration.Init();
            session.Configuration.AddOrUpdateTarget(new Target
            {
                Name = "hook", Type = Target.TargetType.Webhook, Url = "http://127.0.0.1:9/",
                Headers = new() { ["X-A"] = "1", ["x-a"] = "2" }
            });

            // E edits the first row, F10 saves, Esc leaves the list.
            Input.Push([Ui.Key('e'), Ui.Key(ConsoleKey.F10), Ui.Key(ConsoleKey.Escape)]);
            // RunAsync returns once Escape leaves the list, after E opened the editor and F10
            // saved.
            await ActivatorUtilities.CreateInstance<TargetsScreen>(services).RunAsync();

            // Of "X-A"=1 and "x-a"=2, only the first remains.
            Assert.Equal(new Dictionary<string, string> { ["X-A"] = "1" }, session.Configuration.GetTarget("hook").Headers);
        }
        finally
        {
            // Recursive, because the configuration leaves files in the folder.
            Directory.Delete(root, true);
        }
    }
}
