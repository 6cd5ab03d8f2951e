/*
 * Code-behind for an Avalonia user control whose layout comes from markup.
 */
using Avalonia.Controls;

namespace CALSAVO.Gui.Views;

public partial class WorkspaceInitView : UserControl
{
    public WorkspaceInitView()
    {
        // Builds the control tree from the paired markup file.
        InitializeComponent();
    }
}
