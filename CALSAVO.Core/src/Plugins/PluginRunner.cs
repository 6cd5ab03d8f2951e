using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using CALSAVO.Core.Models.Configuration;

namespace CALSAVO.Core.Plugins;

/// <summary>
/// Runs a plugin: the program its plugin.json names is started in the plugin's folder and reads one JSON request
/// from its standard input. Exit code 0 means success; otherwise what it printed is the error.
/// </summary>
public static class PluginRunner
{
    /// <summary>Has an output plugin write the merged rows to filePath; throws with the plugin's message when it fails.</summary>
    public static Task WriteOutputAsync(InstalledPlugin plugin, Job job, DataTable data, string filePath, CancellationToken cancellationToken) =>
        RunAsync(plugin, writer =>
        {
            writer.WriteString("kind", "output");
            writer.WriteString("job", job.Name);
            writer.WriteStartArray("columns");
            foreach (DataColumn column in data.Columns)
            {
                writer.WriteStringValue(column.ColumnName);
            }
            writer.WriteEndArray();
            writer.WriteStartArray("rows");
            foreach (DataRow row in data.Rows)
            {
                writer.WriteStartArray();
                foreach (var value in row.ItemArray)
                {
                    if (value is null or DBNull)
                        writer.WriteNullValue();
                    else
                        JsonSerializer.Serialize(writer, value, value.GetType());
                }
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
            writer.WriteString("file", Path.GetFullPath(filePath));
        }, cancellationToken);

    /// <summary>Has a target plugin deliver the files; returns what it printed, throws with its message when it fails.</summary>
    public static Task<string> DeliverAsync(InstalledPlugin plugin, Job job, IEnumerable<string> files, IReadOnlyDictionary<string, string> settings, CancellationToken cancellationToken) =>
        RunAsync(plugin, writer =>
        {
            writer.WriteString("kind", "target");
            writer.WriteString("job", job.Name);
            writer.WriteStartArray("files");
            foreach (var file in files)
            {
                writer.WriteStringValue(Path.GetFullPath(file));
            }
            writer.WriteEndArray();
            writer.WriteStartObject("settings");
            foreach (var (name, value) in settings)
            {
                writer.WriteString(name, value);
            }
            writer.WriteEndObject();
        }, cancellationToken);

    private static async Task<string> RunAsync(InstalledPlugin plugin, Action<Utf8JsonWriter> writeRequest, CancellationToken cancellationToken)
    {
        var manifest = plugin.Manifest;
        var local = Path.Combine(plugin.Directory, manifest.Command);
        var start = new ProcessStartInfo(File.Exists(local) ? local : manifest.Command)
        {
            WorkingDirectory = plugin.Directory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in manifest.Arguments ?? [])
        {
            start.ArgumentList.Add(argument);
        }

        using var process = new Process { StartInfo = start };
        try
        {
            process.Start();
        }
        catch (Win32Exception e)
        {
            throw new InvalidOperationException($"Plugin {manifest.Name} could not start {manifest.Command}: {e.Message}", e);
        }

        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            try
            {
                using (var writer = new Utf8JsonWriter(process.StandardInput.BaseStream))
                {
                    writer.WriteStartObject();
                    writeRequest(writer);
                    writer.WriteEndObject();
                }
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // The plugin stopped reading; its exit code tells what happened.
            }
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }

        var printed = (await output).Trim();
        if (process.ExitCode == 0)
        {
            return printed;
        }
        var message = (await error).Trim();
        message = message.Length > 0 ? message : printed.Length > 0 ? printed : $"exit code {process.ExitCode}";
        throw new InvalidOperationException($"Plugin {manifest.Name} failed: {message}");
    }
}
