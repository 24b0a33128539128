/*
 * Modal-style progress window: the title and button text come from translated strings, and the
 * size tracks the work-area width through RefreshUI on each user-preference change. Its button
 * does not close the window; it runs the command bound to SyncCancelBtn.
 */
using MultiLanguage;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SyncView.Server
{
    public partial class ProgressDialog : Window
    {
        public double rateSizeW = 1;
        public double rateSizeH = 1;


        public ProgressDialog()
        {           
            InitializeComponent();

            this.MSTitle.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Syncing);
            this.CancelBtn.Content = DataProvider.GetTranslatedStr(DataProvider.QueryData.Background_Operation);

            RefreshUI();
            UserPreferenceSubscription.AttachUntilClosed(this, SystemEvents_UserPreferenceChanged);
        }

        private void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() => {
                    RefreshUI();
                }));
            }
            catch
            {
            }
        }

        private void RefreshUI()
        {
            // Height is always Width × 0.53125: a 1920-wide work area gives 640 × 340, and 1536
            // wide gives 512 × 272.
            double windowHWRate = 0.53125;
            rateSizeW = SystemParameters.WorkArea.Width / 1920.0;
            // rateSizeH is kept equal to the width ratio, so the window scales uniformly.
            rateSizeH = rateSizeW;
            this.Width = 640 * rateSizeW;
            this.Height = this.Width * windowHWRate;
            this.MSTitle.SetValue(TextBlock.FontSizeProperty, 30 * rateSizeW);
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Without a bound command the click does nothing.
            if (this.SyncCancelBtn.Command != null)
            {
                this.SyncCancelBtn.Command.Execute(null);
            }
        }
    }
}
