namespace CALSAVO.Tui.Framework;

/// <summary>
/// A mouse event, with zero-based coordinates counted from the top-left of the window.
/// </summary>
internal readonly record struct MouseEvent(int Row, int Column, MouseAction Action);
