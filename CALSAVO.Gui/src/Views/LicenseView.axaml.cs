/*
 * Code-behind for the license view; it only loads the view's markup.
 */
using Avalonia.Controls;

namespace CALSAVO.Gui.Views;

public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent();
    }
}
