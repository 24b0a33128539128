/*
 * Hosts the device user control's XAML and, when the app runs in Chinese, switches the control to
 * the Microsoft JhengHei font.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SyncView.Server
{
    /// <summary>
    /// DeviceView.xaml 的互動邏輯
    /// </summary>
    public partial class DeviceView : UserControl
    {
        public DeviceView()
        {
            InitializeComponent();
            if (MultiLanguage.DataProvider.isChinesseLanguage)
            {
                FontFamily = new FontFamily("Microsoft JhengHei");
            }
        }
    }
}
