using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using CALSAVO.Core.Extensions;

namespace CALSAVO.Agent;

/// <summary>
/// CALSAVO agent entry point. Hosted as Windows service / systemd service.
/// </summary>
public class Program
{
    public const string SERVICE_NAME = "CALSAVO Agent";

    public static int Main(string[] args)
    {
        var exitCode = Build(args, out var host);

        if (exitCode == 0)
        {
            host!.Run();
        }

        return exitCode;
    }

    /// <summary>
    /// Builds the agent host and checks its settings: 0 with the host, or the exit code 2 without one.
    /// Tests add their own services (a TimeProvider, a logger) with <paramref name="configure"/>.
    /// </summary>
    internal static int Build(string[] args, out IHost? host, Action<IServiceCollection>? configure = null)
    {
        host = null;

        var builder = Host.CreateApplicationBuilder(args);

        builder.Configuration.AddCommandLine(
            args,
            new Dictionary<string, string>
            {
                ["--workspace"] = "Agent:Workspace"
            });

        builder.Services.AddWindowsService(options => options.ServiceName = SERVICE_NAME);
        builder.Services.AddSystemd();

        builder.Services.AddCalsavoCore();

        builder.Services.Configure<AgentOptions>(builder.Configuration.GetSection(AgentOptions.SECTION));
        builder.Services.PostConfigure<AgentOptions>(options =>
        {
            if (!string.IsNullOrWhiteSpace(options.Workspace))
            {
                // Relative workspace settings are resolved with the content root as the base.
                options.Workspace = Path.GetFullPath(options.Workspace, builder.Environment.ContentRootPath);
                if (!string.IsNullOrWhiteSpace(options.OutputDirectory))
                {
                    options.OutputDirectory = Path.GetFullPath(options.OutputDirectory, options.Workspace);
                }
            }
        });

        builder.Services.AddHostedService<LicenseRefreshService>();
        builder.Services.AddHostedService<JobSchedulerService>();

        configure?.Invoke(builder.Services);

        var built = builder.Build();
        // Disposing the host writes out the console logger's queue, so the reason is printed before the exit
        int Refused() { built.Dispose(); return 2; }

        var logger = built.Services.GetRequiredService<ILogger<Program>>();
        var options = built.Services.GetRequiredService<IOptions<AgentOptions>>().Value;

        if (string.IsNullOrWhiteSpace(options.Workspace))
        {
            logger.LogCritical("Workspace is not configured. Set Agent:Workspace in appsettings.json, Agent__Workspace environment variable or start with --workspace <path>");
            return Refused();
        }

        if (!string.IsNullOrWhiteSpace(options.TimeZone) && TimeZoneInfo.TryFindSystemTimeZoneById(options.TimeZone, out _) == false)
        {
            logger.LogCritical("Time zone \"{TimeZone}\" from Agent:TimeZone was not found", options.TimeZone);
            return Refused();
        }
        if (options.RefreshInterval <= TimeSpan.Zero)
        {
            logger.LogCritical("Agent:RefreshInterval must be positive");
            return Refused();
        }

        host = built;
        return 0;
    }
}
