/*
 * Avalonia user control whose constructor only loads its XAML-declared layout.
 */
using Avalonia.Controls;

namespace CALSAVO.Gui.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        // Without this call, the controls declared in XAML are never created.
        InitializeComponent();
    }
}
