namespace SyncView.Server
{
    /// <summary>
    /// WakeOnLanTutorial.xaml 的互動邏輯
    /// </summary>
    public partial class WakeOnLanTutorial : System.Windows.Controls.UserControl, SyncView.Tutorial.IView
    {
        /// <summary>
        /// Raised with the target page type, and the tutorial's ViewController answers with that page.
        /// </summary>
        public event SyncView.Tutorial.dlg_Switch OnViewSwitch;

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
            ApplyMultiLanguage();
            RefreshUI();
            // The tutorial keeps its pages and shows them again, so a change made while another page
            // was shown is applied on Loaded.
            UserPreferenceSubscription.AttachWhileLoaded(this, SystemEvents_UserPreferenceChanged);
            Loaded += delegate { RefreshUI(); };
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
        // Texts from the language file
        private void ApplyMultiLanguage()
        {
            this.TxWolDescription.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.WakeOnLanDescription);
            this.TxStep1.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Step1);
            this.TxStep2.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Step2);
            this.TxStep3.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Step3);
            this.TxStep4.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Step4);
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
        private void NotifyViewSwitch(SyncView.Tutorial.ViewType type)
        {
            if (OnViewSwitch != null)
                OnViewSwitch(type);
        }
        // Back returns to the tutorial's root menu.
        private void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.NotifyViewSwitch(SyncView.Tutorial.ViewType.Root);
        }

        #endregion
        #endregion
    }
}
