/*
 * Hosts the sync-policy settings markup; its code only loads the elements through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace SyncView.Server
{
    /// <summary>
    /// SettingSyncPolicyView.xaml 的交互逻辑
    /// </summary>
    public partial class SettingSyncPolicyView : UserControl
    {
        public SettingSyncPolicyView()
        {
            InitializeComponent();
         }
    }
}
