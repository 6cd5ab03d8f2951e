namespace CALSAVO.Gui.Messages;

/// <summary>
/// Published after a licence change has been applied.
/// </summary>
public record LicenseChangedMessage;
