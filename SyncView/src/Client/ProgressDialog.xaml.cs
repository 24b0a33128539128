/*
 * Shows a sync-in-progress window with a translated title and cancel button, sized in proportion
 * to the screen's work-area width. When user preferences change, the size is recomputed on the UI
 * thread. Cancelling runs the sync-cancel command, then closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MultiLanguage;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using SyncLauncherLibrary;

namespace SyncView.Client
{
    public partial class ProgressDialog : Window
    {
        public double rateSizeW = 1;
        public double rateSizeH = 1;
        public ProgressDialog()
        {
            InitializeComponent();
            MSTitle.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Syncing);
            CancelBtn.Content = DataProvider.GetTranslatedStr(DataProvider.QueryData.CancleSync);
            RefreshUI();
            UserPreferenceSubscription.AttachUntilClosed(this, SystemEvents_UserPreferenceChanged);
        }
        void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            try
            {
                // Preference events may be raised off the UI thread, so the resize is marshalled
                // through the dispatcher, and any failure is ignored.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    RefreshUI();
                }), null);
            }
            catch { }
        }
        private void RefreshUI()
        {
            double ratio = 340.0 / 640.0;
            // Scale against a 1920-pixel baseline: a 1280-wide work area gives about 0.667, so the
            // window is about 427 by 227 with a 20-point title.
            rateSizeW = System.Windows.SystemParameters.WorkArea.Width / 1920;
            rateSizeH = rateSizeW;
            this.Width = (640) * rateSizeW;
            this.Height = this.Width * ratio;
            MSTitle.SetValue(TextBlock.FontSizeProperty, 30.0 * rateSizeW);
        }
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // The cancel command runs before the window closes.
            SyncCancelBtn.Command.Execute(null);
            this.Close();
        }
    }

}
