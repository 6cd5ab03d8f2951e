/*
 * Code-behind for an Avalonia user control that loads its paired markup.
 */
using Avalonia.Controls;

namespace CALSAVO.Gui.Views;

public partial class PluginsView : UserControl
{
    /// <summary>
    /// Without this call, the controls declared in the markup never appear.
    /// </summary>
    public PluginsView() => InitializeComponent();
}
