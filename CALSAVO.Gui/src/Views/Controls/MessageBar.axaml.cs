/*
 * Code-behind for a user control that only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace CALSAVO.Gui.Views.Controls;

public partial class MessageBar : UserControl
{
    public MessageBar()
    {
        InitializeComponent();
    }
}
