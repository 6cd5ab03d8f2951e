/*
 * Tracks whether a CALSAVO workspace is open and points the session's working directory at it.
 * Open and Create normalize and validate the path, then go through SetCurrent. SetCurrent sets the
 * directory, marks the workspace open, records it as recent, logs it and broadcasts
 * WorkspaceChangedMessage. Close only clears the flag and sends a null-path message; the session
 * directory stays unchanged.
 */
using System;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using CALSAVO.Core;
using CALSAVO.Core.Workspaces;
using CALSAVO.Gui.Messages;

namespace CALSAVO.Gui.Services;

public class WorkspaceService(
    CalsavoSession calsavoSession,
    IRecentWorkspacesService recentWorkspacesService,
    IMessenger messenger,
    ILogger<WorkspaceService> logger) : IWorkspaceService
{
    private const string CALSAVO_DIRECTORY_NAME = ".calsavo";

    /// <summary>
    /// Starts true when the session's initial working directory is already a workspace.
    /// </summary>
    public bool IsOpen { get; private set; } = IsWorkspace(calsavoSession.Context.WorkingDirectory);

    public string? CurrentPath => IsOpen ? calsavoSession.Context.WorkingDirectory : null;

    public static bool IsWorkspace(string path) => Workspace.IsWorkspace(path);

    public void Open(string path)
    {
        path = Normalize(path);
        if (!Directory.Exists(path))
            throw new InvalidOperationException($"Directory does not exist: {path}");
        if (!IsWorkspace(path))
            throw new InvalidOperationException(
                $"This directory does not contain a CALSAVO workspace ({CALSAVO_DIRECTORY_NAME} folder not found)");

        SetCurrent(path);
    }

    public void Create(string path)
    {
        path = Normalize(path);
        if (IsWorkspace(path))
            throw new InvalidOperationException(
                "This directory already contains a CALSAVO workspace. Use 'Open existing workspace' instead.");
        // A directory that does not exist passes this check and is created on the next step.
        if (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any())
            throw new InvalidOperationException("Directory must be empty to initialize a new CALSAVO workspace");

        Directory.CreateDirectory(path);
        // The working directory is switched before Init is called, so Init runs against the new
        // path.
        calsavoSession.Context.WorkingDirectory = path;
        calsavoSession.Configuration.Init();
        logger.LogInformation("Initialized workspace {Path}", path);
        SetCurrent(path);
    }

    public void Close()
    {
        IsOpen = false;
        messenger.Send(new WorkspaceChangedMessage(null));
    }

    private void SetCurrent(string path)
    {
        calsavoSession.Context.WorkingDirectory = path;
        IsOpen = true;
        recentWorkspacesService.AddRecentWorkspace(path);
        logger.LogInformation("Opened workspace {Path}", path);
        messenger.Send(new WorkspaceChangedMessage(path));
    }

    private static string Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidOperationException("Please specify a workspace path");

        path = path.Trim();
        // For example, "~/projects/ws" becomes the user profile joined with "projects/ws", and "~"
        // alone becomes the user profile; GetFullPath then makes relative paths absolute against
        // the current directory.
        if (path == "~" || path.StartsWith("~/") || path.StartsWith("~\\"))
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                path.Length > 1 ? path[2..] : string.Empty);
        return Path.GetFullPath(path);
    }

    public static string ExamplePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "calsavo-workspace");
}
