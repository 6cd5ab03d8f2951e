using System.Diagnostics;
using CALSAVO.Core.Secrets;

namespace CALSAVO.Core.Workspaces;

/// <summary>The desktop of this computer, and the desktop app (<c>calsavo-gui</c>) on it.</summary>
public static class Desktop
{
    public const string APP_NAME = "calsavo-gui";

    /// <summary>True when windows can be shown: on Windows and macOS, and on Linux with an X or Wayland display.</summary>
    public static bool IsAvailable =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

    /// <summary>The desktop app beside the running program, else on the PATH; null when there is none.</summary>
    public static string? FindApp()
    {
        string file = OperatingSystem.IsWindows() ? APP_NAME + ".exe" : APP_NAME;
        string beside = Path.Combine(AppContext.BaseDirectory, file);
        return File.Exists(beside) ? beside : MachineSecretStores.FindProgram(file);
    }

    /// <summary>Starts the desktop app on the workspace (or on its chooser when there is none) and leaves it running.</summary>
    public static void StartApp(string app, string? workspacePath)
    {
        var start = new ProcessStartInfo(app) { UseShellExecute = false };
        if (!string.IsNullOrEmpty(workspacePath))
        {
            start.ArgumentList.Add(workspacePath);
        }

        using var process = Process.Start(start);
    }
}
