using System.Windows;

namespace SyncView.Client
{
    /// <summary>
    /// The client program's main window: it shows the work space's current view model.
    /// </summary>
    public partial class WorkSpaceView : Window
    {
        public WorkSpaceView()
        {
            InitializeComponent();
        }
    }
}
