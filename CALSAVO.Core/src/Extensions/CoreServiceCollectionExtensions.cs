/*
 * Registers the shared Core services: licensing bound to the running assembly, the workspace
 * services once per scope, and a single instance each of the resolver, router, catalog and
 * delivery services.
 */
using System.Reflection;
using CALSAVO.Core.Plugins;
using CALSAVO.Core.Secrets;
using CALSAVO.Core.Services;
using CALSAVO.Core.Services.DatabaseServices;
using CALSAVO.Core.Targets;
using CALSAVO.Core.Workspaces;
using CALSAVO.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace CALSAVO.Core.Extensions;

public static class CoreServiceCollectionExtensions
{
    /// <summary>Registers the Core services and the license service of the running program.</summary>
    public static IServiceCollection AddCalsavoCore(this IServiceCollection services)
    {
        // GetEntryAssembly can return null, for example under some test hosts, so this assembly is
        // used instead.
        services.AddCalsavoLicensing(Assembly.GetEntryAssembly() ?? typeof(CoreServiceCollectionExtensions).Assembly);
        // Scoped, so each scope gets its own context, and that context reads the working directory
        // when it is created.
        services.AddScoped<CalsavoContext>();
        services.AddScoped<CalsavoSession>();
        services.AddScoped<WorkspaceEditor>();
        services.AddScoped<JobRunner>();
        services.AddScoped<ConnectionChecks>();
        services.AddSingleton<SecretResolver>();
        services.AddSingleton<DatabaseServiceRouter>();
        services.AddSingleton<PluginCatalog>();
        services.AddSingleton<TargetDeliveryService>();
        return services;
    }
}
