/*
 * Code-behind for a modal-style dialog window: both the OK and Cancel handlers simply close the
 * window, and neither sets any other state.
 */
using System.Windows;
using System.Windows.Controls;

namespace SyncView.Server
{
    /// <summary>
    /// DeleteTableDialog.xaml 的交互逻辑
    /// </summary>
    public partial class DeleteTableDialog : Window
    {
        public DeleteTableDialog()
        {
            InitializeComponent();
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        
    }
}
