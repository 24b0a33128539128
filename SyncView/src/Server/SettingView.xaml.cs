/*
 * A WPF settings panel that fills its section headings with translated text, hides the change
 * buttons of its sync folder element and scales heading fonts to the screen's work area. It
 * registers a handler through UserPreferenceSubscription that scales the fonts again when user
 * preferences change. Two selection properties keep at most one button disabled and one grid
 * visible at a time.
 */
using System.Windows;
using System.Windows.Controls;

namespace SyncView.Server
{
    /// <summary>
    /// SettingView.xaml 的互動邏輯
    /// </summary>
    public partial class SettingView : UserControl
    {
        public SettingView()
        {
            InitializeComponent();
            MultiLanguageLab();
            syncDeviceDirectery.IsShowAllChangeBtn(false);
            RefreshUI();
            UserPreferenceSubscription.AttachWhileLoaded(this, SystemEvents_UserPreferenceChanged);
        }

        void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            try
            {
                // Preference events may arrive off the UI thread, so the refresh is marshalled to
                // the dispatcher; any exception it raises is discarded here.
                Dispatcher.Invoke(() =>
                {
                    RefreshUI();
                });
            }
            catch { }
        }

        void RefreshUI()
        {
            // Scales against a 1920-wide work area: at 1280, calibration is 0.667, so headings get
            // 18.67 and the description 13.33.
            double calibration = SystemParameters.WorkArea.Width / 1920;
            txSyncFolder.FontSize = 28 * calibration;
            txAccount.FontSize = 28 * calibration;
            txClientManagement.FontSize = 28 * calibration;
            txCMDescription.FontSize = 20 * calibration;
        }

        void MultiLanguageLab()
        {
            txSyncFolder.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.SyncFolders);
            txClientManagement.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ClientManagement);
            // The description is shown wrapped in parentheses.
            txCMDescription.Text = "(" + MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ClientManagementDescrip) + ")";
            txAccount.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Account);
        }

        Button _curBtn;
        Button curBtn
        {
            get { return _curBtn; }
            // Re-enables the previous button and disables the new one, so the selected button
            // cannot be pressed again; assigning the same button changes nothing.
            set
            {
                if (_curBtn != value)
                {
                    if (_curBtn != null)
                    {
                        _curBtn.IsEnabled = true;
                    }

                    _curBtn = value;

                    if (_curBtn != null)
                    {
                        _curBtn.IsEnabled = false;
                    }
                }
            }
        }

        Grid _curView;
        Grid curView
        {
            get { return _curView; }
            // Hides the previous grid with Hidden, which still reserves its layout space, then
            // shows the new one; null leaves nothing visible.
            set
            {
                if (_curView != value)
                {
                    if (_curView != null)
                    {
                        _curView.Visibility = System.Windows.Visibility.Hidden;
                    }
                    _curView = value;
                    if (_curView != null)
                    {
                        _curView.Visibility = System.Windows.Visibility.Visible;
                    }
                }
            }
        }
    }
}
