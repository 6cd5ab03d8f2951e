/*
 * Runs a modal file or folder picker in the terminal, looping until something is picked or the
 * person goes back. Each pass reads the current folder into entries, shows them through Views.List
 * and acts on the returned action: open a folder or file, jump to a typed path, select the current
 * folder, or cancel. The current folder is a path or null, and null stands for the list of drives.
 * ListState carries the cursor across passes, and remembered places the cursor on a named entry
 * once, right after the next read.
 */
using CALSAVO.Tui.Screens;
using Spectre.Console;

namespace CALSAVO.Tui.Framework;

internal static class FileBrowser
{
    /// <summary>
    /// Size and Modified default to 0 and default(DateTime); the date column is left blank for the
    /// default, which is what drives and ".." carry.
    /// </summary>
    private sealed record Entry(string Name, string Path, bool IsDirectory, long Size = 0, DateTime Modified = default);

    /// <summary>Starts in the directory or the directory containing the file. Returns nothing when cancelled.</summary>
    public static string? Choose(string title, string? start, bool folders, string[] extensions)
    {
        var directory = StartDirectory(start);
        var list = new ListState();
        // When start is an existing file its name is remembered so the cursor opens on it; a
        // folder or a missing path starts at the top.
        var remembered = start is not null && File.Exists(start) ? Path.GetFileName(start) : null;
        while (true)
        {
            var entries = Read(directory, folders, extensions);
            if (remembered is not null)
            {
                // A name that is no longer listed puts the cursor on the first entry.
                list.Index = Math.Max(0, entries.FindIndex(e => e.Name == remembered));
                remembered = null;
            }

            var header = new Markup($"[grey]Folder[/] [bold]{Ui.Escape(directory ?? "Drives")}[/]");
            var actions = new List<ListAction> { new('g', "go", "Go to path") };
            // Selecting the current folder is offered only in folder mode and never on the drive
            // list, where there is no folder to return; it goes first among the actions.
            if (folders && directory is not null) actions.Insert(0, new('s', "select", "Select this folder"));
            var (action, item) = Views.List(title, list,
                ["Name", "Size", "Changed"],
                entries,
                e => new[]
                {
                    e.IsDirectory ? $"[deepskyblue1]{Ui.Escape(e.Name)}{(e.Name == ".." ? string.Empty : Path.DirectorySeparatorChar.ToString())}[/]" : Ui.Escape(e.Name),
                    e.IsDirectory ? string.Empty : $"[grey]{FormatSize(e.Size)}[/]",
                    e.Modified == default ? string.Empty : $"[grey]{e.Modified:yyyy-MM-dd HH:mm}[/]",
                },
                actions,
                header,
                folders ? "No subfolders" : "No matching files");
            switch (action)
            {
                case "back": return null;
                case "select": return directory;
                case "go":
                    var location = new Form("Go to path", new TextField("Path", directory) { Required = true });
                    if (!location.Edit()) continue;
                    var path = ((TextField)location.Fields[0]).Value;
                    // A leading ~ is replaced by the home folder: "~/work" loses its leading ~ and
                    // separators and becomes home joined with "work".
                    path = path.StartsWith('~')
                        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path.TrimStart('~', '/', '\\'))
                        : path;
                    // An existing folder becomes the current one; an existing file is returned
                    // straight away, but only when picking files; anything else is reported and
                    // the browser stays where it was.
                    if (Directory.Exists(path))
                    {
                        directory = Path.GetFullPath(path);
                        list.Index = 0;
                    }
                    else if (!folders && File.Exists(path)) return Path.GetFullPath(path);
                    else Ui.Flash(path + " does not exist", false);
                    break;
                case "open":
                    if (item is null) break;
                    // Entering ".." from "/data/src" remembers "src" so the cursor lands on it in
                    // "/data"; trimming the ending separator keeps "/data/src/" from giving an
                    // empty name.
                    if (item.IsDirectory)
                    {
                        // Going up remembers the folder being left.
                        remembered = item.Name == ".." && directory is not null
                            ? Path.GetFileName(Path.TrimEndingDirectorySeparator(directory))
                            : null;
                        // An empty Path belongs to the ".." above a Windows drive root and leads
                        // to the drive list; the cursor and scroll reset for the new folder.
                        directory = item.Path.Length == 0 ? null : item.Path;
                        list.Index = 0;
                        list.Offset = 0;
                    }
                    else return item.Path;
                    break;
            }
        }
    }

    private static string? StartDirectory(string? start)
    {
        // A blank start, a path that cannot be parsed, or one where neither it nor its parent is
        // an existing folder falls back to the home folder; a relative start is resolved against
        // the process's current folder.
        if (!string.IsNullOrWhiteSpace(start))
        {
            try
            {
                var full = Path.GetFullPath(start);
                if (Directory.Exists(full)) return full;
                var parent = Path.GetDirectoryName(full);
                if (parent is not null && Directory.Exists(parent)) return parent;
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { }
        }
        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    private static List<Entry> Read(string? directory, bool folders, string[] extensions)
    {
        var entries = new List<Entry>();
        if (directory is null)
        {
            // Listing the drives is only offered once you have climbed above a drive's root.
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
                entries.Add(new(drive.Name.TrimEnd('\\'), drive.RootDirectory.FullName, true));
            return entries;
        }

        var parent = Directory.GetParent(directory);
        // A folder with a parent gets ".." to it; a Windows drive root gets ".." with an empty
        // path, which opens the drive list; a root on other systems gets no "..".
        if (parent is not null) entries.Add(new("..", parent.FullName, true));
        else if (OperatingSystem.IsWindows()) entries.Add(new("..", string.Empty, true));

        try
        {
            // Folders come first and files after, each group sorted by name ignoring case.
            var info = new DirectoryInfo(directory);
            // Hidden folders stay out, except the program's own `.calsavo` folder.
            entries.AddRange(info.EnumerateDirectories()
                .Where(d => (d.Attributes & FileAttributes.Hidden) == 0 || d.Name == ".calsavo")
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .Select(d => new Entry(d.Name, d.FullName, true, Modified: d.LastWriteTime)));
            if (!folders)
                entries.AddRange(info.EnumerateFiles()
                    .Where(f => extensions.Length == 0 || extensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase))
                    .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(f => new Entry(f.Name, f.FullName, false, f.Length, f.LastWriteTime)));
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            // On an access or I/O error the message is flashed, and whatever was gathered before
            // it, such as "..", is still returned, so the browser can still leave the folder.
            Ui.Flash(directory + ": " + exception.Message, false);
        }
        return entries;
    }

    /// <summary>
    /// Sizes step by 1024 with at most one decimal: 900 gives "900 B", 1536 gives "1.5 KB" and
    /// 1048576 gives "1 MB"; anything larger stays in MB.
    /// </summary>
    private static string FormatSize(long bytes) =>
        bytes < 1024 ? $"{bytes} B" : bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.#} KB" : $"{bytes / 1024.0 / 1024:0.#} MB";
}
