namespace CALSAVO.Gui.Services;

/// <summary>What LoginSuccessMessage carries; nothing sends it yet.</summary>
public record AuthenticationResult;
