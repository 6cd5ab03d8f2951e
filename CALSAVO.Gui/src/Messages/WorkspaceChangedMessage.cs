namespace CALSAVO.Gui.Messages;

/// <summary>
/// Published after the current workspace has changed, either opened or closed (null path).
/// </summary>
public record WorkspaceChangedMessage(string? WorkspacePath);
