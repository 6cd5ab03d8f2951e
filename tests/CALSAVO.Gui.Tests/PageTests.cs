/*
 * Exercises the GUI pages through their view models, resolved from the app's own service provider
 * on Avalonia's headless UI thread. Setup builds a workspace and saves a SQLite folder server
 * through the Servers page. Each test then adds lists, jobs or targets, through page commands or
 * directly through the session's configuration store, and checks what the store holds afterwards.
 * The pages follow Add or Edit, set fields, then Save; deleting is Delete, which only sets a
 * warning, followed by ConfirmDelete. The last test shows several views with a log sink swapped in
 * and fails on any binding warning.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Services;
using CALSAVO.Gui.Services;
using CALSAVO.Gui.ViewModels;
using CALSAVO.Gui.Views;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace CALSAVO.Gui.Tests;

/// <summary>The jobs of the Servers, Database Lists, Jobs, Targets and Help pages, through their view models.</summary>
[Collection("Environment")]
public class PageTests
{
    /// <summary>A workspace made through the app, with a folder of two SQLite files (table items, 2 and 1 rows)
    /// saved as server "shops" on the Servers page.</summary>
    internal static (ServiceProvider Provider, string Workspace) Setup(TempEnvironment env)
    {
        // Each call builds a new provider; the view models resolved from it work through the same
        // CalsavoSession, whose store the tests read.
        var provider = Program.CreateServiceProvider();
        var workspace = Path.Combine(env.Root, "ws");
        provider.GetRequiredService<IWorkspaceService>().Create(workspace);

        var files = Directory.CreateDirectory(Path.Combine(env.Root, "dbs")).FullName;
        // shop_a gets 2 rows and shop_b 1, so a query over both returns 3 rows.
        foreach (var (name, rows) in new[] { ("shop_a", 2), ("shop_b", 1) })
        {
            using var connection = new SqliteConnection($"Data Source={Path.Combine(files, name + ".db")};Pooling=false");
            connection.Open();
            using var command = connection.CreateCommand();
            // With rows = 2 this is "create table items(id int); insert into items
            // values(1);insert into items values(2);".
            command.CommandText = "create table items(id int); " + string.Concat(Enumerable.Range(1, rows).Select(i => $"insert into items values({i});"));
            command.ExecuteNonQuery();
        }

        var servers = provider.GetRequiredService<ServersViewModel>();
        // AddServer opens an empty editor; the fields below fill it, and Save writes the server
        // and leaves EditorError null on success.
        servers.AddServerCommand.Execute(null);
        servers.ServerName = "shops";
        servers.SelectedServerType = DatabaseServer.DatabaseServerType.SQLITE_FOLDER;
        servers.ConnectionString = files;
        servers.SaveServerCommand.Execute(null);
        Assert.Null(servers.EditorError);
        return (provider, workspace);
    }

    private static IConfigurationStore Store(ServiceProvider provider) => provider.GetRequiredService<CalsavoSession>().Configuration;

    [AvaloniaFact]
    public void Servers_page_saves_a_server_renames_it_into_its_lists_and_warns_before_deleting_it()
    {
        using var env = new TempEnvironment();
        var (provider, _) = Setup(env);
        // A list on shops, added straight to the store, is what the rename must carry over and the
        // delete must warn about.
        Store(provider).AddOrUpdateDatabaseList(new DatabaseList { Name = "all", Server = "shops", Type = DatabaseList.FilterType.Regex, Filter = ".*" });

        var servers = provider.GetRequiredService<ServersViewModel>();
        servers.SelectedServer = Assert.Single(servers.Servers);
        servers.EditServerCommand.Execute(null);
        // Renaming through Edit and Save keeps the server type and rewrites the list's Server to
        // the new name.
        servers.ServerName = "files";
        servers.SaveServerCommand.Execute(null);

        Assert.Equal(DatabaseServer.DatabaseServerType.SQLITE_FOLDER, Store(provider).GetDatabaseServer("files").ServerType);
        Assert.Equal("files", Store(provider).GetAllDatabaseLists().Single().Server);
        // Delete only fills DeleteWarning, which names the affected list; ConfirmDelete then
        // removes the server.
        servers.DeleteServerCommand.Execute(null);
        Assert.Contains("all", servers.DeleteWarning);
        servers.ConfirmDeleteCommand.Execute(null);
        Assert.Empty(Store(provider).GetAllDatabaseServers());
        Assert.Equal("Server \"files\" deleted", servers.StatusMessage);
    }

    [AvaloniaFact]
    public async Task Lists_page_previews_saves_renames_a_list_into_its_jobs_and_deletes_it()
    {
        using var env = new TempEnvironment();
        var (provider, _) = Setup(env);
        var lists = provider.GetRequiredService<DatabaseListsViewModel>();

        lists.AddDatabaseListCommand.Execute(null);
        lists.ListName = "a-only";
        lists.SelectedFilterType = DatabaseList.FilterType.Regex;
        // The regex _a matches shop_a.db only; Preview reads the server and fills PreviewDatabases
        // without saving anything.
        lists.Filter = "_a";
        await lists.PreviewCommand.ExecuteAsync(null);
        Assert.Equal("shop_a.db", Assert.Single(lists.PreviewDatabases));
        lists.SaveDatabaseListCommand.Execute(null);
        // The list is saved on shops, the only server, although the test never picked one.
        Assert.Equal("shops", Store(provider).GetAllDatabaseLists().Single().Server);

        // A job that uses a-only, added directly to the store, lets the rename and delete below be
        // checked against it.
        Store(provider).AddOrUpdateJob(new Job { Name = "items", QueryFilePath = "items.sql", DatabaseListNames = ["a-only"], Targets = ["output"] });
        lists.EditDatabaseListCommand.Execute(null);
        lists.ListName = "first";
        lists.SaveDatabaseListCommand.Execute(null);
        // Renaming the list rewrites the job's DatabaseListNames.
        Assert.Equal(["first"], Store(provider).GetAllJobs().Single().DatabaseListNames);

        lists.DeleteDatabaseListCommand.Execute(null);
        // The warning names the job that uses the list.
        Assert.Contains("items", lists.DeleteWarning);
        lists.ConfirmDeleteCommand.Execute(null);
        Assert.Empty(Store(provider).GetAllDatabaseLists());
    }

    [AvaloniaFact]
    public void Jobs_page_saves_the_ticked_lists_outputs_and_targets_and_deletes_the_job()
    {
        using var env = new TempEnvironment();
        var (provider, workspace) = Setup(env);
        Store(provider).AddOrUpdateDatabaseList(new DatabaseList { Name = "all", Server = "shops", Type = DatabaseList.FilterType.Regex, Filter = ".*" });
        // The query file sits in the workspace's queries folder, and QueryFilePath is given
        // relative to it.
        File.WriteAllText(Path.Combine(workspace, "queries", "items.sql"), "select id from items");
        var jobs = provider.GetRequiredService<JobsViewModel>();

        jobs.AddJobCommand.Execute(null);
        jobs.JobName = "items";
        jobs.QueryFilePath = "items.sql";
        // Lists and outputs are chosen by ticking the page's options.
        jobs.DatabaseListOptions.Single(o => o.Name == "all").IsSelected = true;
        jobs.OutputOptions.Single(o => o.Name == "CSV").IsSelected = true;
        jobs.SaveJobCommand.Execute(null);

        Assert.Null(jobs.EditorError);
        var job = Store(provider).GetAllJobs().Single();
        // Targets holds output although no target was ticked, so the three collections join to
        // "all CSV output".
        Assert.Equal("all CSV output", string.Join(" ", [.. job.DatabaseListNames!, .. job.Outputs!, .. job.Targets!]));
        jobs.DeleteJobCommand.Execute(null);
        jobs.ConfirmDeleteCommand.Execute(null);
        Assert.Empty(Store(provider).GetAllJobs());
    }

    [AvaloniaFact]
    public async Task Targets_page_saves_each_type_with_a_plugins_settings_and_sends_a_test_file()
    {
        using var env = new TempEnvironment();
        var (provider, _) = Setup(env);
        // A plugin is installed by placing its folder with plugin.json under the settings folder
        // TempEnvironment sets; its one required setting, folder, becomes the single editor row
        // for the Plugin type.
        var plugin = Directory.CreateDirectory(Path.Combine(env.Root, "config", "CALSAVO", "plugins", "Drop")).FullName;
        File.WriteAllText(Path.Combine(plugin, "plugin.json"),
            """{ "name": "Drop", "version": "1.0", "command": "python3", "settings": [ { "name": "folder", "required": true } ] }""");
        var drop = Directory.CreateDirectory(Path.Combine(env.Root, "drop")).FullName;
        var targets = provider.GetRequiredService<TargetsViewModel>();

        // Each target goes through Add, name, type, type-specific fields, then Save, and must save
        // without an editor error.
        void Save(string name, Target.TargetType type, Action fill)
        {
            targets.AddTargetCommand.Execute(null);
            targets.TargetName = name;
            targets.SelectedType = type;
            fill();
            targets.SaveTargetCommand.Execute(null);
            Assert.Null(targets.EditorError);
        }

        Save("copy", Target.TargetType.File, () => targets.Directory = drop);
        Save("mail", Target.TargetType.Mail, () =>
        {
            (targets.SmtpHost, targets.From, targets.To) = ("127.0.0.1", "a@example.test", "b@example.test");
            targets.Security = Target.MailSecurity.None;
        });
        // Three header lines with the same name in different case are saved as one header whose
        // value is the first one, "one".
        Save("hook", Target.TargetType.Webhook, () => (targets.Url, targets.Headers) = ("http://127.0.0.1:9/{file}", "X-Team: one\nX-Team: two\nx-team: three"));
        // The Plugin type shows one setting row, Drop's folder, filled here with the drop path.
        Save("plug", Target.TargetType.Plugin, () => Assert.Single(targets.PluginSettings).Value = drop);

        var saved = Store(provider).GetAllTargets().ToDictionary(t => t.Name);
        Assert.Equal(Target.MailSecurity.None, saved["mail"].Security);
        Assert.Equal("one", Assert.Single(saved["hook"].Headers!).Value);
        Assert.Equal(("Drop", drop), (saved["plug"].Plugin!, saved["plug"].Settings!["folder"]));

        targets.SelectedTarget = targets.Targets.Single(t => t.Name == "copy");
        targets.EditTargetCommand.Execute(null);
        // Testing the file target writes exactly one file into drop.
        await targets.TestTargetCommand.ExecuteAsync(null);
        Assert.True(targets.TestSucceeded, targets.TestResult);
        Assert.Single(Directory.GetFiles(drop));
    }

    [AvaloniaFact]
    public void Targets_page_ignores_the_hidden_headers_box_of_other_types()
    {
        using var env = new TempEnvironment();
        var (provider, _) = Setup(env);
        var targets = provider.GetRequiredService<TargetsViewModel>();

        targets.AddTargetCommand.Execute(null);
        targets.TargetName = "hook";
        targets.SelectedType = Target.TargetType.Webhook;
        targets.Url = "http://127.0.0.1:9/";
        // Invalid header text typed while Webhook was chosen stays in the now-hidden box after the
        // switch below.
        targets.Headers = "not a header";
        // After switching to File, Save ignores the headers text, raises no editor error and
        // stores a File target.
        targets.SelectedType = Target.TargetType.File;
        targets.Directory = "out";
        targets.SaveTargetCommand.Execute(null);
        Assert.Null(targets.EditorError);
        Assert.Equal(Target.TargetType.File, Store(provider).GetAllTargets().Single(t => t.Name == "hook").Type);
    }

    [AvaloniaFact]
    public void Help_links_to_another_page_switch_the_page()
    {
        using var provider = Program.CreateServiceProvider();
        var help = provider.GetRequiredService<HelpViewModel>();
        var other = help.Pages.Last();

        // A /docs/ link with the page's slug and an anchor selects that page.
        help.OpenLink("/docs/" + other.Slug + "#top");

        Assert.Same(other, help.SelectedPage);
    }

    /// <summary>Collects the binding errors Avalonia logs, such as a path naming a member the data context lacks
    /// (a path through a property that is null, like the selected row's name, is no error).</summary>
    private sealed class BindingErrors : ILogSink
    {
        public List<string> Messages { get; } = [];
        /// <summary>
        /// Only binding warnings and worse reach this sink.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => area == LogArea.Binding && level >= LogEventLevel.Warning;
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Messages.Add(messageTemplate);
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            // A message whose last value is "Value is null." is the null-path case the summary
            // allows, so it is dropped.
            if (propertyValues.LastOrDefault() is not "Value is null.")
            {
                Messages.Add(string.Join(", ", propertyValues));
            }
        }
    }

    [AvaloniaFact]
    public void Views_without_compiled_bindings_bind_only_members_their_view_models_have()
    {
        using var env = new TempEnvironment();
        var (provider, _) = Setup(env);
        // The extra list gives ListsView a list to show.
        Store(provider).AddOrUpdateDatabaseList(new DatabaseList { Name = "all", Server = "shops", Type = DatabaseList.FilterType.Regex, Filter = ".*" });
        var errors = new BindingErrors();
        // The previous sink is kept and put back in finally, so later tests log as before.
        var sink = Logger.Sink;
        Logger.Sink = errors;
        try
        {
            foreach (var (view, model) in new (Control, object)[]
                     {
                         (new AboutView(), provider.GetRequiredService<AboutViewModel>()),
                         (new HelpView(), provider.GetRequiredService<HelpViewModel>()),
                         (new ListsView(), provider.GetRequiredService<DatabaseListsViewModel>()),
                         (new TargetsView(), provider.GetRequiredService<TargetsViewModel>()),
                         (new WorkSpaceView(), provider.GetRequiredService<WorkSpaceViewModel>()),
                     })
            {
                var window = new Window { Content = view, DataContext = model };
                window.Styles.Add(new FluentTheme());
                // Loads the DataGrid's Fluent styles from its package; the base URI names this
                // test assembly.
                window.Styles.Add(new StyleInclude(new Uri("avares://CALSAVO.Gui.Tests")) { Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml") });
                window.Show();
                // RunJobs drains pending UI work, so bindings are evaluated and any errors logged
                // before the window closes.
                Dispatcher.UIThread.RunJobs();
                window.Close();
            }
        }
        finally
        {
            Logger.Sink = sink;
        }

        // The failure message lists each binding error on its own line.
        Assert.True(errors.Messages.Count == 0, string.Join("\n", errors.Messages));
    }
}
