using Avalonia.Controls;

namespace CALSAVO.Gui.Views
{
    /// <summary>
    /// Workspace overview page: header with workspace actions, message bar, summary tiles (servers / database lists / jobs / queries),
    /// getting-started steps and workspace folders. Shows the workspace setup view while no workspace is open.
    /// </summary>
    public partial class WorkSpaceView : UserControl
    {
        public WorkSpaceView()
        {
            this.InitializeComponent();
        }
    }
}
