/*
 * Mouse actions that Ui.KeysFor turns into key presses.
 */
namespace CALSAVO.Tui.Framework;

enum MouseAction
{
    Click,
    WheelUp,
    WheelDown,
}
