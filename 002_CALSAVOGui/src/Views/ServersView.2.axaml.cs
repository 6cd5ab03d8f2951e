using Avalonia.Controls;

namespace CALSAVO.Gui.Views;

public partial class ServersView : UserControl
{
}
