namespace SyncView.Server
{
    /// <summary>
    /// WakeOnLanTutorial.xaml 的互動邏輯
    /// </summary>
    public partial class WakeOnLanTutorial : System.Windows.Window
    {
        #region CODE: Global Var
        double rateSizeW = 1.0;
        double rateSizeH = 1.0;
        double fontScale = 1.0;
        #endregion
        #region CODE: UI

        #region CODE: UI - Init
        public WakeOnLanTutorial()
        {
            InitializeComponent();
            RefreshUI();
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;
        }
        // Applied after resizing
        private void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            try
            {
                this.Dispatcher.Invoke(delegate ()
                {
                    RefreshUI();
                });
            }
            catch (System.Exception)
            {
            }

        }
        // Load default layout settings
        private void RefreshUI()
        {
            // At a 1920-wide work area the window is 1343 x 740.
            double inrate = 0.5510052122114668;
            rateSizeW = System.Windows.SystemParameters.WorkArea.Width / 1920;
            rateSizeH = rateSizeW;
            this.Width = 1343 * rateSizeW;
            this.Height = (this.Width) * inrate;

            // FontSize is multiplied rather than set, so fontScale keeps the scale already applied
            // and factor is new scale over old. For example, 16 at 1280 gives 10.67, and a later
            // change to 1920 multiplies by 1.5 back to 16, so repeats never compound.
            double factor = rateSizeW / fontScale;
            fontScale = rateSizeW;
            this.TxWolDescription.FontSize *= factor;
            this.TxStep1.FontSize *= factor;
            this.TxStep2.FontSize *= factor;
            this.TxStep3.FontSize *= factor;
            this.TxStep4.FontSize *= factor;
            this.BtnClose.FontSize *= factor;
        }
        private void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }

        #endregion
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws unless the left button is still down; that case is ignored.
                this.DragMove();
            }
            catch (System.InvalidOperationException)
            {
            }
            catch (System.Exception)
            {
            }
        }
        #endregion
    }
}
