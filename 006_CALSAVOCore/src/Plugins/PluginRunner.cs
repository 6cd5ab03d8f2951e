using System.Data;
using CALSAVO.Core.Models.Configuration;

namespace CALSAVO.Core.Plugins;

// CONTRACT STUB: replaced by the targets-and-plugins helper (issue 5)
public static class PluginRunner
{
    /// <summary>Has an output plugin write the merged rows to filePath; throws with the plugin's message when it fails.</summary>
    public static Task WriteOutputAsync(InstalledPlugin plugin, Job job, DataTable data, string filePath, CancellationToken cancellationToken) => throw new NotImplementedException();
}
