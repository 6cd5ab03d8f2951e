/*
 * Connects the GUI to Avalonia's storage pickers and the system shell. Both pickers take the
 * provider from the desktop main window. When it is missing or lacks the capability they log a
 * warning and return null; otherwise they return the first pick's local path. Open and Reveal hand
 * paths to the shell and log failures rather than throwing, and Reveal falls back to Open.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Logging;

namespace CALSAVO.Gui.Services;

public class DialogService : IDialogService
{
    private readonly ILogger<DialogService> _logger;

    public DialogService(ILogger<DialogService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Null when the app is not a classic desktop lifetime or no main window is set, so callers
    /// must check it before use.
    /// </summary>
    private static IStorageProvider? StorageProvider =>
        Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } window }
            ? window.StorageProvider
            : null;

    public async Task<string?> PickFolderAsync(string title, string? startDirectory = null)
    {
        var storage = StorageProvider;

        if (storage is null || !storage.CanPickFolder)
        {
            _logger.LogWarning("Folder picker is not available on this system");
            return null;
        }

        var picked = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = await TryGetFolderAsync(storage, startDirectory)
        });

        // Null when the user cancels, which gives an empty result, or when the picked folder has
        // no local file-system path.
        return picked.FirstOrDefault()?.TryGetLocalPath();
    }

    public async Task<string?> PickFileAsync(string title, string? startDirectory = null, params (string Name, string[] Patterns)[] filters)
    {
        var storage = StorageProvider;

        if (storage is null || !storage.CanOpen)
        {
            _logger.LogWarning("File picker is not available on this system");
            return null;
        }

        // Each filter tuple becomes one file type entry; calling with no filters gives an empty
        // list.
        var picked = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = await TryGetFolderAsync(storage, startDirectory),
            FileTypeFilter = filters.Select(f => new FilePickerFileType(f.Name) { Patterns = f.Patterns }).ToList()
        });

        return picked.FirstOrDefault()?.TryGetLocalPath();
    }

    public void Open(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not open {Path}", path);
        }
    }

    public void Reveal(string path)
    {
        // Selecting the file inside its folder is tried only on Windows (explorer /select) and
        // macOS (open -R). If the launch throws, the warning is logged and control falls through
        // to the fallback below.
        if (File.Exists(path) && (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()))
        {
            try
            {
                var startInfo = OperatingSystem.IsWindows()
                    ? new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
                    : new ProcessStartInfo("open") { ArgumentList = { "-R", path } };

                Process.Start(startInfo);
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not reveal {Path}", path);
            }
        }

        // Fallback: an existing file opens its containing folder, and anything else, such as a
        // directory, is opened as given.
        Open(File.Exists(path) ? Path.GetDirectoryName(path)! : path);
    }

    private static async Task<IStorageFolder?> TryGetFolderAsync(IStorageProvider storageProvider, string? directory)
    {
        // Blank or nonexistent directories yield null, so the picker gets no suggested start
        // location rather than a bad one.
        return !string.IsNullOrWhiteSpace(directory)
            && Directory.Exists(directory)
                ? await storageProvider.TryGetFolderFromPathAsync(directory)
                : null;
    }
}
