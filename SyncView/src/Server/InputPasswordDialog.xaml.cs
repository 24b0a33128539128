/*
 * Asks for the sync password in a dialog sized from the work-area width with a fixed
 * height-to-width ratio, refreshed on user-preference changes until the window closes. Next checks
 * that PsText's text equals the PasswordBox entry. A mismatch shows a localized error and clears
 * the box, while a match runs PsOKBtn's command with true. Cancel runs stateChangeBtn's command
 * with SyncState.Initailize.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SyncView.Server
{
    /// <summary>
    /// InputPasswordDialog.xaml 的互動邏輯
    /// </summary>
    public partial class InputPasswordDialog : Window
    {
        double rateSizeW = 1;
        double rateSizeH = 1;

        public InputPasswordDialog()
        {
            InitializeComponent();

            // Add any initialization after the InitializeComponent() call.
            OkBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Next);//next
            CancelBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Cancle);//Cancel
            InputPsTb.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.InputSyncPassword);

            if (MultiLanguage.DataProvider.isChinesseLanguage)
            {
                FontFamily = new FontFamily("Microsoft JhengHei");
            }
            RefreshUI();
            UserPreferenceSubscription.AttachUntilClosed(this, SystemEvents_UserPreferenceChanged);
        }

        void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            try
            {
                Dispatcher.Invoke(() => RefreshUI());
            }
            catch
            {
            }
        }

        private void RefreshUI()
        {
            double scaleHeightPerWidth = 0.53125;
            rateSizeW = SystemParameters.WorkArea.Width / 1920.0;
            // Both factors come from the work-area width; at a 1920-wide work area the dialog is
            // 640 by 340.
            rateSizeH = SystemParameters.WorkArea.Width / 1920.0;
            Width = 640 * rateSizeW;
            Height = Width * scaleHeightPerWidth;
            ResizeFont();
        }
        private void ResizeFont()
        {
            // Set on the window so descendant text inherits 16 * rateSizeW unless it sets its own
            // size; the title bar gets 20 * rateSizeW.
            SetValue(TextBlock.FontSizeProperty, 16 * rateSizeW);
            TitleBar.SetValue(TextBlock.FontSizeProperty, 20 * rateSizeW);
        }
        void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // String.Equals compares ordinally and case-sensitively, so the two entries must match
            // exactly.
            if (!PsText.Text.Equals(PsBox.Password))
            {
                CustomerMessageBoxWindow.Show(Application.Current.MainWindow,
                    MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Error),
                    MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.PasswordError),
                    MessageBoxButton.OK);
                PsBox.Clear();
                return;
            }
            // Requires PsOKBtn to have a bound command, since it is executed without a null check.
            PsOKBtn.Command.Execute(true);
        }

        void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Requires stateChangeBtn to have a bound command; the dialog itself is not closed
            // here.
            stateChangeBtn.Command.Execute(SyncViewModel.SyncState.Initailize);
        }

    }//class
}
