using System.Diagnostics;
using CALSAVO.Tui.Screens;

namespace CALSAVO.Tui.Framework;

/// <summary>Opens files in the editor the person uses for everything else.</summary>
internal static class Shell
{
    /// <summary>Whether there is a desktop to open files and folders on.</summary>
    public static bool HasDesktop =>
        Core.Workspaces.Desktop.IsAvailable;

    /// <summary>Opens a file, or a folder in a window onto it, with the computer's own open button.</summary>
    public static void Open(string target)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
            }
            else
            {
                var opener = Process.Start(new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    ArgumentList = { target },
                })!;
                // What the opener and the program it starts write is read and dropped, so they never block on a full pipe.
                _ = Task.WhenAll(opener.StandardOutput.BaseStream.CopyToAsync(Stream.Null),
                    opener.StandardError.BaseStream.CopyToAsync(Stream.Null)).ContinueWith(_ => opener.Dispose());
            }
            Ui.Flash("Opened " + target, true);
        }
        catch (Exception exception)
        {
            Ui.Flash("Could not open " + target + ": " + exception.Message, false);
        }
    }

    /// <summary>The editor named in the environment, or a default for the platform.</summary>
    public static string Editor
    {
        get
        {
            var chosen = Environment.GetEnvironmentVariable("VISUAL") ?? Environment.GetEnvironmentVariable("EDITOR");
            if (!string.IsNullOrWhiteSpace(chosen)) return chosen;
            if (OperatingSystem.IsWindows()) return "notepad";
            return File.Exists("/usr/bin/nano") || File.Exists("/bin/nano") ? "nano" : "vi";
        }
    }

    /// <summary>
    /// Runs the editor with the terminal handed over to it, then takes the terminal back.
    /// </summary>
    public static void Edit(string file)
    {
        var editor = Editor;
        // The editor setting may carry arguments after the program name; they are passed on as separate arguments.
        var words = editor.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var info = new ProcessStartInfo(words[0]) { UseShellExecute = false };
        if (words.Length > 1)
            foreach (var argument in words[1].Split(' ', StringSplitOptions.RemoveEmptyEntries))
                info.ArgumentList.Add(argument);
        info.ArgumentList.Add(file);

        var treatControlC = Console.TreatControlCAsInput;
        try
        {
            Console.TreatControlCAsInput = false;
            Input.DisableMouse();
            // Turn line wrapping back on and leave the alternate screen before the editor takes over.
            Console.Write("\x1b[?7h\x1b[?1049l");
            Console.CursorVisible = true;
            using var editing = Process.Start(info);
            editing?.WaitForExit();
            Ui.Flash("Saved changes of " + Path.GetFileName(file) + " are used by the next run", true);
        }
        catch (Exception exception)
        {
            Ui.Flash($"Editor \"{editor}\" could not be started: {exception.Message}. Set the EDITOR variable to your editor", false);
        }
        finally
        {
            Console.TreatControlCAsInput = treatControlC;
            Ui.EnterScreen();
            Ui.Refresh();
        }
    }
}
