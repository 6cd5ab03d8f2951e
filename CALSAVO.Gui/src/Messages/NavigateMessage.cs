using System;

namespace CALSAVO.Gui.Messages;

/// <summary>
/// Ask the shell to navigate to the view model PageType, optionally with a parameter.
/// </summary>
public record NavigateMessage(Type PageType, object? Parameter = null);
