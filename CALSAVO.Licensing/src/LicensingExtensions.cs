/*
 * Registers licensing options and the license service as singletons, and derives a stable machine
 * identifier. The identifier comes from the operating system when it can be read, otherwise from a
 * GUID persisted under a fallback directory, and is then hashed with a fixed prefix and truncated.
 * The two records are request shapes.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CALSAVO.Licensing;

public static class LicensingServiceCollectionExtensions
{
    public static IServiceCollection AddCalsavoLicensing(this IServiceCollection services, Assembly productAssembly)
    {
        services.AddSingleton(_ => LicenseOptions.FromEnvironment(productAssembly));
        // The singleton owns a dedicated HttpClient with a 20-second timeout. GetService makes the
        // logger optional, so null is passed when no logger is registered.
        services.AddSingleton(provider => new LicenseService(provider.GetRequiredService<LicenseOptions>(), new HttpClient { Timeout = TimeSpan.FromSeconds(20) }, TimeProvider.System, provider.GetService<ILogger<LicenseService>>()));
        return services;
    }
}

public static partial class MachineFingerprint
{
    [GeneratedRegex("\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"")]
    private static partial Regex MacPlatformUuid();

    public static string GetId(string fallbackDirectory)
    {
        var raw = ReadOperatingSystemId() ?? ReadOrCreateFallbackId(fallbackDirectory);
        return Hash(raw);
    }

    /// <summary>
    /// SHA-256 yields 32 bytes, which is 64 uppercase hex digits, and Substring keeps the first 32
    /// digits (16 bytes). The same raw id always gives the same result.
    /// </summary>
    public static string Hash(string rawId) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("CALSAVO-machine-v1:" + rawId))).Substring(0, 32);
    private static string? ReadOperatingSystemId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                using var guidKey = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return guidKey?.GetValue("MachineGuid") as string;
            }
            if (OperatingSystem.IsLinux())
            {
                // The systemd path is tried before the D-Bus one, and an empty or whitespace-only
                // file is skipped.
                foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                    if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id) return id;
            }
            if (OperatingSystem.IsMacOS())
            {
                using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ioreg") { RedirectStandardOutput = true, UseShellExecute = false, ArgumentList = { "-rd1", "-c", "IOPlatformExpertDevice" } });
                // Output is read to the end before waiting, so a full pipe cannot stall ioreg. The
                // 5-second limit bounds only the wait, not the read.
                var output = process?.StandardOutput.ReadToEnd() ?? string.Empty; process?.WaitForExit(5000);
                var match = MacPlatformUuid().Match(output); return match.Success ? match.Groups[1].Value : null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException) { }
        // This is reached when no branch matched, the id was absent, or a listed exception was
        // swallowed, which sends GetId to the fallback file.
        return null;
    }
    private static string ReadOrCreateFallbackId(string directory)
    {
        var path = Path.Combine(directory, "machine-id");
        // If reading or writing fails, a new random id is returned without being stored, so GetId
        // then gives a different value on each call.
        try
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id) return id;
            Directory.CreateDirectory(directory);
            var created = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, created);
            return created;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Guid.NewGuid().ToString("N"); }
    }
}

public sealed record LicenseRequest(string Key, string MachineId, string MachineName, string AppVersion);
public sealed record DeactivateRequest(string Key, string MachineId);
