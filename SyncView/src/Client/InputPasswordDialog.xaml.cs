/*
 * Password-entry window, sized to the work area and labelled in the current language, that checks
 * the typed password against a second text field before reporting success through a bound command.
 * Sizes come from a scale factor equal to the work-area width over 1920, recomputed on each
 * user-preference change, which also rescales the fonts. OK reports true through PsOKBtn's command
 * only when the two entries match. Cancel reports false through that same command and then runs
 * the sync-cancel command if one is bound.
 */
using System.Windows;
using System.Windows.Media;
using MultiLanguage;
using System;
using System.Windows.Controls;
using Microsoft.Win32;

namespace SyncView.Client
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
            rateSizeW = SystemParameters.WorkArea.Width / 1920;
            // rateSizeH is replaced by rateSizeW when RefreshUI runs a few lines later.
            rateSizeH = SystemParameters.WorkArea.Height / 1080;
            MultiLanguageLab();
            
            RefreshUI();
            UserPreferenceSubscription.AttachUntilClosed(this, SystemEvents_UserPreferenceChanged);
            PsBox.Focus(); //To show Chinesse IME automatically
        }

        #region 語言
        /// <summary>
        /// 偵測螢幕解析度變動事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            try
            {
                // Marshals the resize to the window's dispatcher; exceptions are discarded.
                Dispatcher.Invoke(delegate () { RefreshUI(); });
            }
            catch
            {

            }
        }


        /// <summary>
        /// 刷新UI大小
        /// </summary>
        private void RefreshUI()
        {
            // Fixed height-to-width ratio: at scale 1 the window is 640 × 340, and a 2560-wide
            // work area gives scale 1.333 and about 853 × 453.
            double RatioSize = 0.53125; // 寬高比例
            rateSizeW = SystemParameters.WorkArea.Width / 1920;
            // Height follows the width scale, so the window's shape stays fixed even on work areas
            // that are not 16:9.
            rateSizeH = rateSizeW;
            Width = 640 * rateSizeW;
            Height = Width* RatioSize;
            ResizeFont();
        }
        

        /// <summary>
        /// 更改語言
        /// </summary>
        private void MultiLanguageLab()
        {
            
            PasswordTBK.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.InputSyncPassword);
            OkBtn.Content = DataProvider.GetTranslatedStr(DataProvider.QueryData.OK);
            CancelBtn.Content = DataProvider.GetTranslatedStr(DataProvider.QueryData.Cancle);
            // The window font is switched only for Chinese UI languages; otherwise it is left as
            // it was.
            if (DataProvider.isChinesseLanguage)
                this.FontFamily = new System.Windows.Media.FontFamily("Microsoft JhengHei");
        }
        #endregion

        /// <summary>
        /// 改變字體大小
        /// </summary>
        private void ResizeFont()
        {
            // Setting the inherited TextBlock font size on the window scales all text beneath it;
            // the title bar then gets a larger base of 20.
            this.SetValue(TextBlock.FontSizeProperty, 16 * rateSizeW);
            TitleBar.SetValue(TextBlock.FontSizeProperty, 20 * rateSizeW);
        }

        /// <summary>
        /// 登入送出按鈕
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {

            // PsText holds the expected password; a mismatch shows a translated error owned by the
            // main window, clears only the typed entry and leaves the dialog open.
            if (!PsText.Text.Equals(PsBox.Password))
            {
                CustomerMessageBoxWindow.Show(Application.Current.MainWindow, 
                    DataProvider.GetTranslatedStr(DataProvider.QueryData.Error), 
                    DataProvider.GetTranslatedStr(DataProvider.QueryData.PasswordError), 
                    MessageBoxButton.OK);
                PsBox.Clear();
                return;
            }
            // true tells the command bound to this button that the password matched.
            PsOKBtn.Command.Execute(true);
        }

        /// <summary>
        /// 取消登入
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // false reports cancellation through the same command used for success.
            PsOKBtn.Command.Execute(false);
            if (syncCancelCMDBtn.Command != null)
            {
                syncCancelCMDBtn.Command.Execute(null); //解決關閉輸入密碼視窗，跳回到第一頁
            }
        }

        /// <summary>
        /// 視窗已彩現
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            try
            {
                // Focus is requested again once content has rendered; any failure is ignored.
                PsBox.Focus(); //To show Chinesse IME automatically
            }
            catch { }
        }

    }
}
