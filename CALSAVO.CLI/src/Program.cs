/*
 * Starts the command-line program. It first takes the workspace option out of the arguments and
 * switches the current directory to that folder. It then sets up a console Serilog logger and
 * registers the Core services and logging in a service collection. That collection goes to a
 * Spectre.Console.Cli command app, whose command tree ConfigureCommands builds. The workspace step
 * has to come first: CalsavoContext takes its WorkingDirectory from Environment.CurrentDirectory
 * when it is created, so a context created after this step starts in the chosen folder. The app
 * then parses the remaining arguments, runs the matching command and returns its exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CALSAVO.CLI.Commands;
using CALSAVO.CLI.DependencyInjection;
using CALSAVO.Core.Extensions;
using Serilog;
using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI;

internal class Program
{
  /// <summary>
  /// Returns 1 when the workspace option is invalid, before any service or logger exists; otherwise
  /// it returns the exit code of the command that Spectre.Console.Cli runs.
  /// </summary>
  public static int Main(string[] args)
  {
    // Setting CALSAVO_DEBUG_WAIT to exactly "1" pauses start-up until a key is pressed, which
    // gives time to attach a debugger. The pause is skipped when standard input is redirected,
    // because Console.ReadKey would throw there instead of waiting.
    if (Environment.GetEnvironmentVariable("CALSAVO_DEBUG_WAIT") == "1" && !Console.IsInputRedirected)
    {
      Console.WriteLine("Attach debugger or press any key to continue without debugger");
      Console.ReadKey();
    }

    // The workspace flag decides where the configuration comes from, so it is handled before any command runs
    if (!TryApplyWorkspaceOption(ref args, out string workspaceError))
    {
      // The error can contain a path the user typed, so Markup.Escape doubles any square brackets
      // in it; Spectre.Console then prints them as text instead of reading them as markup, and
      // only the surrounding red tag styles the line.
      AnsiConsole.MarkupLine("[red]" + Markup.Escape(workspaceError) + "[/]");
      return 1;
    }

    // Log.Logger is Serilog's static logger; it is created before the services so that AddSerilog
    // below can hand this same instance to Microsoft.Extensions.Logging.
    Log.Logger = new LoggerConfiguration()
      .WriteTo.Console()
      .CreateLogger();

    // The collection is only filled here and never built in this method; the registrar below
    // receives it as it is.
    var serviceCollection = new ServiceCollection()
      .AddCalsavoCore()
      .AddLogging(c =>
      {
        // The second argument is dispose: false, so disposing the logging provider leaves the
        // static Serilog logger open.
        c.AddSerilog(Log.Logger, false);
      })
      ;

    // Hands the service collection to Spectre.Console.Cli as its type registrar, which the command
    // app uses when it creates the registered command types.
    var registrar = new TypeRegistrar(serviceCollection);
    // DefaultCommand is the command that runs when the arguments name no command at all.
    var app = new CommandApp<DefaultCommand>(registrar);


    // The tree is built in a separate method that needs only an IConfigurator, so it can be
    // applied to any configurator.
    app.Configure(ConfigureCommands);
    

    // The args passed here come from TryApplyWorkspaceOption, with every workspace token already
    // removed, so the command parser never sees that option.
    return app.Run(args);
  }

  /// <summary>
  /// Builds the command tree: five root commands and ten branches (add, edit, delete, run, test,
  /// browse, license, plugin, secret, list), whose leaves are called as "branch leaf", for example
  /// "add server". Descriptions and examples only feed the help output. Each WithExample call takes
  /// the tokens of one command line, and quote characters inside a string are part of the example
  /// text that help shows.
  /// </summary>
  internal static void ConfigureCommands(IConfigurator c)
  {

    // Setting the name of the application - needed for the version command
    c.SetApplicationName(typeof(DefaultCommand).Assembly.GetName().Name);

    // Root commands
    c.AddCommand<InitCommand>("init")
      .WithDescription("Initializes a new workspace for CALSAVO. Creates configuration files and folder structure needed to manage multiple database queries.")
      .WithExample("init")
      .WithExample("init", "--help")
      ;

    // The second example gives a folder as a positional argument after ui.
    c.AddCommand<UiCommand>("ui")
      .WithDescription("Open the terminal UI: everything the desktop app does, in the terminal. For servers without a desktop and SSH.")
      .WithExample("ui")
      .WithExample("ui", "/srv/calsavo/reports")
      ;

    c.AddCommand<GuiCommand>("gui")
      .WithDescription("Open the desktop app, or the terminal UI where there is no desktop (SSH, servers).")
      .WithExample("gui")
      ;

    c.AddCommand<HelpCommand>("help")
      .WithDescription("Display quick reference guide with common commands, examples, and tips.")
      .WithExample("help")
      ;

    c.AddCommand<VersionCommand>("version")
      .WithDescription("Display version information and documentation links.")
      .WithExample("version")
      ;

    // Manage different things                                                                                         
    c.AddBranch("add", add =>
    {
      // A branch description is shown when the branch is given without a leaf, or with --help.
      add.SetDescription("Add new servers, database lists, or jobs to your CALSAVO configuration. Use these commands to build your query infrastructure.");

      // In a C# string "\\\\" is two backslashes, so the SQLite example shows a path with doubled
      // backslashes. The {secret:name} parts of the connection strings are shown literally.
      add.AddCommand<AddServerCommand>("server")
        .WithDescription("Add a new database server to your configuration. Servers can be SQL Server, PostgreSQL, MySQL, MariaDB, SQLite, or LocalDB. You can add file-based or folder-based databases that will be automatically discovered.")
        .WithExample("add", "server", "\"production-sql\"")
        .WithExample("add", "server", "\"production-sql\"", "--server-type", "MSSQL", "--description", "\"Main production server\"", "--connection-string", "\"Server=myServerAddress;Database=myDataBase;User Id=myUsername;Password={secret:prod-sql};\"")
        .WithExample("add", "server", "\"dev-postgres\"", "--server-type", "POSTGRESQL", "--connection-string", "\"Host=localhost;Database=mydb;Username=postgres;Password={secret:dev-pg}\"")
        .WithExample("add", "server", "\"local-sqlite\"", "--server-type", "SQLITE_FOLDER", "--connection-string", "\"C:\\\\databases\\\\sqlite\"", "--description", "\"Local SQLite databases\"")
        .WithExample("add", "server", "--help")
        ;

      // The leaf for database lists is named list here and under edit, delete and test, while the
      // list branch uses lists; a name only has to be unique among the leaves of one branch.
      add.AddCommand<AddDatabaseListCommand>("list")
        .WithDescription("Add a database list that defines which databases to query. Lists can use exact matching (comma-separated database names) or regex patterns. Database lists are used by jobs to determine which databases to execute queries against.")
        .WithExample("add", "list", "\"production-dbs\"")
        .WithExample("add", "list", "\"my-databases\"", "--server", "\"production-sql\"", "--filter-type", "Regex", "--filter", "\"^App.*\"", "--description", "\"All application databases\"")
        .WithExample("add", "list", "\"specific-dbs\"", "--server", "\"dev-postgres\"", "--filter-type", "ExactMatch", "--filter", "\"DB1,DB2,DB3\"", "--description", "\"Three specific databases\"")
        .WithExample("add", "list", "\"test-databases\"", "--server", "\"production-sql\"", "--filter-type", "Regex", "--filter", "\"^Test_.*\"")
        .WithExample("add", "list", "--help")
        ;

      // Every example starts with the branch and leaf names, exactly as the user types them,
      // followed by the job name and then its options.
      add.AddCommand<AddJobCommand>("job")
        .WithDescription("Add a new job that executes a query against multiple databases. Jobs combine a SQL query file with database lists and output targets. You can output results to Excel, CSV, JSON, or other formats.")
        .WithExample("add", "job", "\"daily-report\"")
        .WithExample("add", "job", "\"daily-report\"", "--query-file-path", "\"queries/report.sql\"", "--database-list-names", "\"list1,list2\"", "--output-name", "\"DailyReport\"", "--target-names", "\"Excel,CSV\"", "--description", "\"Generate daily report\"")
        .WithExample("add", "job", "\"user-audit\"", "--query-file-path", "\"queries/users.sql\"", "--database-list-names", "\"production-dbs\"", "--output-name", "\"UserAudit\"", "--target-names", "\"Excel\"")
        .WithExample("add", "job", "\"data-check\"", "--query-file-path", "\"queries/validation.sql\"", "--database-list-names", "\"test-databases,production-dbs\"", "--output-name", "\"ValidationResults\"", "--target-names", "\"CSV,JSON\"", "--description", "\"Validate data integrity\"")
        .WithExample("add", "job", "--help")
        ;

      // The escaping in the first example yields the UNC path \\fileserver\reports: "\\\\" gives
      // two backslashes and "\\" gives one.
      add.AddCommand<AddTargetCommand>("target")
        .WithDescription("Add a target output files of jobs are delivered to: File (copy to a folder or share), Mail (SMTP with attachments) or Webhook (HTTP request per file). Jobs reference targets by name with --targets.")
        .WithExample("add", "target", "\"reports-share\"", "--type", "File", "--directory", "\"\\\\fileserver\\reports\"")
        .WithExample("add", "target", "\"team-mail\"", "--type", "Mail", "--smtp-host", "smtp.company.com", "--user-name", "reports@company.com", "--password", "\"{secret:smtp}\"", "--from", "reports@company.com", "--to", "\"team@company.com,boss@company.com\"")
        .WithExample("add", "target", "\"report-api\"", "--type", "Webhook", "--url", "\"https://api.company.com/reports/{file}\"", "--header", "\"Authorization: Bearer {secret:report-api}\"")
        .WithExample("add", "target", "--help")
        ;
    });

    // edit repeats the four leaf names of add, so each kind of item is added and edited under the
    // same leaf name.
    c.AddBranch("edit", edit =>
    {
      edit.SetDescription("Edit existing servers, database lists, or jobs. Update configurations without deleting and recreating them.");

      edit.AddCommand<EditServerCommand>("server")
        .WithDescription("Edit an existing database server configuration. You can modify the connection string, server type, or description. All parameters are optional - you'll be prompted for any values not provided via command line.")
        .WithExample("edit", "server", "\"production-sql\"")
        .WithExample("edit", "server", "\"production-sql\"", "--server-type", "MSSQL", "--description", "\"Main production server\"", "--connection-string", "\"Server=myServerAddress;Database=myDataBase;User Id=myUsername;Password={secret:prod-sql};\"")
        .WithExample("edit", "server", "\"dev-postgres\"", "--description", "\"Updated development PostgreSQL server\"")
        .WithExample("edit", "server", "\"production-sql\"", "--connection-string", "\"Server=newServerAddress;Database=myDataBase;User Id=myUsername;Password={secret:prod-sql};\"")
        .WithExample("edit", "server", "--help")
        ;

      edit.AddCommand<EditDatabaseListCommand>("list")
        .WithDescription("Edit an existing database list. You can change the server, filter type, filter pattern, or description. This is useful when your database naming conventions change or you need to include/exclude different databases.")
        .WithExample("edit", "list", "\"my-databases\"")
        .WithExample("edit", "list", "\"my-databases\"", "--server", "\"production-sql\"", "--filter-type", "Regex", "--filter", "\"^App.*\"")
        .WithExample("edit", "list", "\"specific-dbs\"", "--filter", "\"DB1,DB2,DB3,DB4\"")
        .WithExample("edit", "list", "\"production-dbs\"", "--description", "\"Updated: All production application databases\"")
        .WithExample("edit", "list", "\"test-databases\"", "--filter-type", "Regex", "--filter", "\"^(Test|Dev)_.*\"")
        .WithExample("edit", "list", "--help")
        ;

      edit.AddCommand<EditJobCommand>("job")
        .WithDescription("Edit an existing job configuration. You can update the query file, database lists, output settings, or description. This allows you to refine jobs without recreating them from scratch.")
        .WithExample("edit", "job", "\"daily-report\"")
        .WithExample("edit", "job", "\"daily-report\"", "--description", "\"Updated daily report\"", "--query-file-path", "\"queries/new-report.sql\"")
        .WithExample("edit", "job", "\"user-audit\"", "--database-list-names", "\"production-dbs,archive-dbs\"")
        .WithExample("edit", "job", "\"data-check\"", "--output-name", "\"ValidationResultsV2\"", "--target-names", "\"Excel,CSV,JSON\"")
        .WithExample("edit", "job", "\"daily-report\"", "--query-file-path", "\"queries/improved-report.sql\"", "--description", "\"Improved daily report with additional metrics\"")
        .WithExample("edit", "job", "--help")
        ;

      edit.AddCommand<EditTargetCommand>("target")
        .WithDescription("Edit an existing target. Only given options change; required settings missing after a type change are prompted.")
        .WithExample("edit", "target", "\"team-mail\"", "--to", "\"team@company.com\"")
        .WithExample("edit", "target", "--help")
        ;
    });

    // delete has the same four leaves; its examples pass only the name of the item.
    c.AddBranch("delete", delete =>
    {
      delete.SetDescription("Delete servers, database lists, or jobs from your configuration. Use with caution - deleted items cannot be recovered.");

      delete.AddCommand<DeleteServerCommand>("server")
        .WithDescription("Delete a database server from your configuration. WARNING: This will not affect any database lists or jobs that reference this server - you may need to update or delete those separately.")
        .WithExample("delete", "server", "\"old-server\"")
        .WithExample("delete", "server", "\"production-sql\"")
        .WithExample("delete", "server", "--help")
        ;

      delete.AddCommand<DeleteDatabaseListCommand>("list")
        .WithDescription("Delete a database list from your configuration. WARNING: Any jobs that reference this list will fail to run until updated. Check which jobs use this list with 'calsavo list jobs' before deleting.")
        .WithExample("delete", "list", "\"old-list\"")
        .WithExample("delete", "list", "\"my-databases\"")
        .WithExample("delete", "list", "--help")
        ;

      delete.AddCommand<DeleteJobCommand>("job")
        .WithDescription("Delete a job from your configuration. This removes the job definition but does not delete the query file or any previously generated output.")
        .WithExample("delete", "job", "\"old-job\"")
        .WithExample("delete", "job", "\"daily-report\"")
        .WithExample("delete", "job", "--help")
        ;

      delete.AddCommand<DeleteTargetCommand>("target")
        .WithDescription("Delete a target. Jobs that still use it fail until they are updated.")
        .WithExample("delete", "target", "\"team-mail\"")
        ;
    });

    // run has a single leaf, job.
    c.AddBranch("run", run =>
    {
      run.SetDescription("Run jobs. Executes the job's query against every database in its database lists and writes merged results to its outputs.");

      // The fourth example places the workspace option after the job name. That works only because
      // TryApplyWorkspaceOption strips the option from any position before parsing. The example
      // uses WORKSPACE_OPTION, so renaming the option also changes what help shows.
      run.AddCommand<RunJobCommand>("job")
        .WithDescription("Run a job. The query is executed against each matching database in parallel and results are merged into one table with _Server and _Database columns, then written to the job's outputs (Excel, CSV, JSON, HTML or a plugin) and delivered to its targets. --show shows the result in the terminal, --review asks before delivering. Press Ctrl+C to cancel.")
        .WithExample("run", "job", "\"daily-report\"")
        .WithExample("run", "job", "\"daily-report\"", "--output-dir", "\"C:\\\\reports\"")
        .WithExample("run", "job", "\"user-audit\"", "--parallel", "8")
        .WithExample("run", "job", "\"daily-report\"", WORKSPACE_OPTION, "\"C:\\\\calsavo\\\\workspace\"")
        .WithExample("run", "job", "--help")
        ;
    });

    // Each test leaf takes the name of one configured item, like the delete leaves.
    c.AddBranch("test", test =>
    {
      test.SetDescription("Check configuration without running a job.");

      test.AddCommand<TestServerCommand>("server")
        .WithDescription("Connect to a server and count its online databases.")
        .WithExample("test", "server", "prod-sql")
        ;

      test.AddCommand<TestListCommand>("list")
        .WithDescription("Show the databases a database list matches on its server.")
        .WithExample("test", "list", "all-tenants")
        ;

      test.AddCommand<TestTargetCommand>("target")
        .WithDescription("Deliver a small test file to a target to check folder, SMTP or webhook settings.")
        .WithExample("test", "target", "team-mail")
        ;
    });

    // browse has one leaf, and its examples show the --network and --folder options.
    c.AddBranch("browse", browse =>
    {
      browse.SetDescription("Find database servers and database files to add.");

      browse.AddCommand<BrowseServersCommand>("servers")
        .WithDescription("Find SQL Server, PostgreSQL, MySQL and MariaDB servers on this computer and the local network, or SQLite and SQL Server files in a folder. Prints the command that adds each.")
        .WithExample("browse", "servers")
        .WithExample("browse", "servers", "--network")
        .WithExample("browse", "servers", "--folder", "\"C:\\\\databases\"")
        ;
    });

    c.AddBranch("license", license =>
    {
      license.SetDescription("Activate and check the license of this computer. A license is per user and can be active on several of the user's computers. Activation needs internet access once, and a check-in once a year (30 days of grace for computers that are offline).");

      license.AddCommand<LicenseActivateCommand>("activate")
        .WithDescription("Activate this computer with the license key from your order mail.")
        .WithExample("license", "activate", "CALSAVO-ABCDE-FGHJK-LMNPQ-RSTUV")
        ;

      license.AddCommand<LicenseStatusCommand>("status")
        .WithDescription("Show the license of this computer. Exit code 1 when jobs may not run (evaluation over, license expired, build newer than your updates).")
        .WithExample("license", "status")
        ;

      license.AddCommand<LicenseRefreshCommand>("refresh")
        .WithDescription("Check in with the license server now, e.g. after renewing updates or when the yearly check is overdue.")
        .WithExample("license", "refresh")
        ;

      license.AddCommand<LicenseDeactivateCommand>("deactivate")
        .WithDescription("Release the activation of this computer so the license can be used on another one.")
        .WithExample("license", "deactivate")
        ;
    });

    // The install examples take either a .zip file or a folder as the positional argument.
    c.AddBranch("plugin", plugin =>
    {
      plugin.SetDescription("Install and manage plugins that add output formats and targets. A plugin is a program in any language that CALSAVO starts with a JSON request, see the plugins page of the documentation.");

      plugin.AddCommand<PluginListCommand>("list")
        .WithDescription("Show the official plugins that come with CALSAVO, the custom plugins you installed, and the plugins folder.")
        .WithExample("plugin", "list")
        ;

      plugin.AddCommand<PluginInstallCommand>("install")
        .WithDescription("Install a plugin from a folder or .zip file with plugin.json. An installed plugin with the same name is replaced.")
        .WithExample("plugin", "install", "./parquet-plugin.zip")
        .WithExample("plugin", "install", "./s3-upload", "--yes")
        ;

      plugin.AddCommand<PluginRemoveCommand>("remove")
        .WithDescription("Remove an installed plugin.")
        .WithExample("plugin", "remove", "parquet")
        ;
    });

    c.AddBranch("secret", secret =>
    {
      secret.SetDescription("Manage secrets referenced in connection strings as {secret:name}. Values are stored on this machine (Windows Credential Manager, macOS Keychain, Linux Secret Service) or read from CALSAVO_SECRET_<NAME> environment variables, never in the workspace.");

      secret.AddCommand<SecretSetCommand>("set")
        .WithDescription("Store secret value in the credential store of this machine. The value is prompted (hidden) or read from stdin.")
        .WithExample("secret", "set", "prod-sql")
        .WithExample("secret", "set", "--help")
        ;

      secret.AddCommand<SecretDeleteCommand>("delete")
        .WithDescription("Delete secret from the credential store of this machine.")
        .WithExample("secret", "delete", "prod-sql")
        ;

      secret.AddCommand<SecretListCommand>("list")
        .WithDescription("Show secrets used by servers of the workspace and whether they are set on this machine. Exit code 1 when any is missing.")
        .WithExample("secret", "list")
        ;
    });

    // The leaves of this branch use plural names (servers, lists, jobs, targets), unlike the
    // singular leaves under add, edit and delete.
    c.AddBranch("list", list =>
    {
      list.SetDescription("Display configured servers, database lists, or jobs. Use these commands to view your current CALSAVO configuration.");

      list.AddCommand<ListServersCommand>("servers")
        .WithDescription("Lists all configured database servers. Shows server name, type, connection string, and description. Use this to verify your server configurations and connection details.")
        .WithExample("list", "servers")
        .WithExample("list", "servers", "--help")
        ;

      list.AddCommand<ListDatabaseListsCommand>("lists")
        .WithDescription("Lists all configured database lists. Shows list name, associated server, filter type, filter pattern, and description. Use this to understand which databases will be queried by each list.")
        .WithExample("list", "lists")
        .WithExample("list", "lists", "--help")
        ;

      list.AddCommand<ListJobsCommand>("jobs")
        .WithDescription("Lists all configured jobs. Shows job name, query file, database lists, output name, target formats, and description. Use this to see all available jobs and their configurations.")
        .WithExample("list", "jobs")
        .WithExample("list", "jobs", "--help")
        ;

      list.AddCommand<ListTargetsCommand>("targets")
        .WithDescription("Lists all configured targets with type and destination.")
        .WithExample("list", "targets");
    });
  }

  /// <summary>
  /// Compared with ordinal comparison, both as a whole token and as the prefix of
  /// "--workspace=value". The option is 11 characters, plus the equals sign, so the value starts at
  /// index 12.
  /// </summary>
  public const string WORKSPACE_OPTION = "--workspace";

  /// <summary>
  /// Removes "--workspace &lt;path&gt;" (or "--workspace=&lt;path&gt;") from the arguments and makes that directory current.
  /// False with an error message when the path is empty or does not exist.
  /// </summary>
  internal static bool TryApplyWorkspaceOption(ref string[] args, out string error)
  {
    // error is null whenever the method returns true; Main reads it only after a false result.
    error = null;
    // rest collects every argument that is not part of the workspace option, in its original
    // order.
    var rest = new List<string>();
    // path stays null when no workspace option is given, and the current directory is then left
    // unchanged.
    string path = null;

    // The loop advances i itself when it consumes a separate value, so that value never reaches
    // rest. When the option appears more than once the last one wins: "--workspace a
    // --workspace=b" gives b.
    for (int i = 0; i < args.Length; i++)
    {
      // The match is exact and case-sensitive, so "--Workspace" is passed on to the command parser
      // unchanged.
      if (args[i] == WORKSPACE_OPTION)
      {
        // A trailing --workspace with nothing after it fails at once rather than being dropped
        // silently.
        if (i + 1 >= args.Length)
        {
          error = "--workspace requires a path";
          return false;
        }
        // The next token is taken as the path whatever it holds. For example, "--workspace --help"
        // uses "--help" as a folder name, which then fails the existence check unless such a
        // folder exists.
        path = args[++i];
      }
      else if (args[i].StartsWith(WORKSPACE_OPTION + "=", StringComparison.Ordinal))
      {
        // Worked example: "--workspace=reports" is cut at index 12, leaving "reports". A bare
        // "--workspace=" leaves an empty string, which the check below catches.
        path = args[i][(WORKSPACE_OPTION.Length + 1)..];
      }
      else
      {
        rest.Add(args[i]);
      }
    }

    // An empty path comes from "--workspace=" or from an empty separate token. Passing it on would
    // make Path.GetFullPath throw, so it gets the same message as a missing value.
    if (path == string.Empty)
    {
      error = "--workspace requires a path";
      return false;
    }

    if (path != null)
    {
      // A relative path is resolved against the current directory: "..\ws" run from C:\calsavo\cli
      // becomes C:\calsavo\ws.
      string full = Path.GetFullPath(path);

      // Only an existing directory is accepted, and nothing here creates one. A file with that
      // name also fails, because Directory.Exists is false for files. The message shows the fully
      // resolved path.
      if (!Directory.Exists(full))
      {
        error = "Workspace directory \"" + full + "\" does not exist";
        return false;
      }

      // Changing the process-wide current directory is what points later relative paths, and the
      // default of CalsavoContext, at the workspace.
      Environment.CurrentDirectory = full;
    }

    // The caller's array is replaced only on success; after any failure args still holds the
    // original arguments.
    args = rest.ToArray();

    return true;
  }
}
