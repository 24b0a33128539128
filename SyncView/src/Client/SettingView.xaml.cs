/*
 * Settings control that switches between a sync-folder panel and an account/notification panel,
 * scales its fonts to the screen's work-area width, shows localized labels and lets the user turn
 * client auto-startup on or off. The constructor localizes the labels, selects the sync-folder
 * button and panel, and sizes the fonts. It then subscribes RefreshUI to user-preference changes
 * while the control is loaded. The curBtn and curView setters keep the active button disabled and
 * only the active panel visible.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MultiLanguage;
using SyncLauncherLibrary.Helper;

namespace SyncView.Client
{
    /// <summary>
    /// SettingView.xaml 的交互逻辑
    /// </summary>
    public partial class SettingView : UserControl
    {
        /// <summary>
        /// Set only when the auto-startup text block raises Loaded; stays null until then, which is
        /// why RefreshUI checks it.
        /// </summary>
        private TextBlock TxAutoStartup;

        /// <summary>
        /// Ratio of work-area width to 1920; for example, a 1280-wide area gives about 0.667, so 20
        /// becomes about 13.3.
        /// </summary>
        private double rateSizeW = 1.0;


        /// <summary>
        /// Serializes auto-startup enable/disable calls made from cbAutoStartup_Click.
        /// </summary>
        private object lockObj = new object();

        public SettingView()
        {
            InitializeComponent();
            MultiLanguageLab();
            syncDeviceDirectery.IsShowAllChangeBtn(false);
            //柔性按钮是否禁用显示假设按下状态
            curBtn = this.syncDirectryBtn;
            curView = this.settingSyncDevice;
            RefreshUI();
            UserPreferenceSubscription.AttachWhileLoaded(this, SystemEvents_UserPreferenceChanged);
        }
        void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            try
            {
                // Preference events may arrive off the UI thread, so the refresh is marshalled to
                // the dispatcher; any exception from it is ignored.
                Dispatcher.Invoke(() =>
                {
                    RefreshUI();
                });
            }
            catch { }
        }
        private void RefreshUI()
        {
            // For example, a 2560-wide work area gives about 1.333, so the title becomes about
            // 37.3.
            rateSizeW = SystemParameters.WorkArea.Width / 1920.0;
            this.txSyncFolderTitle.FontSize = 28.0 * rateSizeW;
            syncNotifyBtn.SetValue(TextBlock.FontSizeProperty, 20 * rateSizeW);
            // Inherited TextBlock.FontSize gives descendants 20 times the ratio unless they set
            // their own size.
            this.SetValue(TextBlock.FontSizeProperty, 20 * rateSizeW);

            if (TxAutoStartup != null)
            {
                TxAutoStartup.FontSize = 20.0 * rateSizeW;
            }
        }

        private void MultiLanguageLab()
        {

            this.txSyncFolderTitle.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.SyncFolders);
            this.syncNotifyBtn.Content = DataProvider.GetTranslatedStr(DataProvider.QueryData.AccountAndNotify);

            //汉字语言测试
            if (DataProvider.isChinesseLanguage)
            {
                this.FontFamily = new FontFamily("Microsoft JhengHei");
            }
        }
        //当前激活按钮
        private Button _curBtn;
        /// <summary>
        /// Re-enables the previous button and disables the new one, so the disabled button marks
        /// the active page; assigning the same button does nothing.
        /// </summary>
        private Button curBtn
        {
            get
            {
                return this._curBtn;
            }
            set
            {
                if (!Equals(this._curBtn, value))
                {
                    if (this._curBtn != null)
                    {
                        this._curBtn.IsEnabled = true;
                    }
                    this._curBtn = value;
                    if (this._curBtn != null)
                    {
                        this._curBtn.IsEnabled = false;
                    }
                }
            }
        }
        //当前激活页面
        private Grid _curView;
        /// <summary>
        /// Collapses the previous panel and shows the new one, so only one panel assigned through
        /// this property is visible at a time.
        /// </summary>
        private Grid curView
        {
            get
            {
                return this._curView;
            }
            set
            {
                if (!Equals(this._curView, value))
                {
                    if (this._curView != null)
                    {
                        this._curView.Visibility = Visibility.Collapsed;
                    }
                    this._curView = value;
                    if (this._curView != null)
                    {
                        this._curView.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        private void syncDirectryBtn_Click(object sender, RoutedEventArgs e)
        {
            //设置点击了currBtn
            curBtn = this.syncDirectryBtn;
            curView = this.settingSyncDevice;

        }
        private void syncNotifyBtn_Click(object sender, RoutedEventArgs e)
        {
            //设置点击了currBtn
            curBtn = this.syncNotifyBtn;
            curView = this.settingAccountNotifyView;
        }

        #region AutoStartup Method Define
        private void AutoStartupTbk_Loaded(object sender, RoutedEventArgs e)
        {
            var txt = sender as TextBlock;
            // Kept so that later RefreshUI calls can rescale this text.
            this.TxAutoStartup = txt;
            txt.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.AutoStartup);
            // Uses the ratio that was current when the text block loaded.
            txt.FontSize = 20 * this.rateSizeW;
        }

        private void cbAutoStartup_Loaded(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (DataProvider.isChinesseLanguage)
            {
                cb.FontFamily = new FontFamily("Microsoft JhengHei");
                cb.FontWeight = FontWeights.Bold;
                cb.Foreground = Brushes.White;
            }
            else
            {
                cb.FontFamily = new FontFamily("Arial");
                cb.Foreground = Brushes.White;
            }
        }
        private void cbAutoStartup_Click(object sender, RoutedEventArgs e)
        {
            // Monitor.Enter with a ref flag lets the finally block release the lock only if it was
            // actually taken.
            bool hasLock = false;
            try
            {
                System.Threading.Monitor.Enter(lockObj, ref hasLock);
                // IsChecked is nullable; only true enables auto-startup, while false or null
                // disables it.
                if (this.cbAutoStartup.IsChecked == true)
                {
                    AutoStartupHelper.EnableClientAutoStartup();
                }
                else
                {
                    AutoStartupHelper.DisableClientAutoStartup();
                }
            }
            finally
            {
                if (hasLock)
                {
                    System.Threading.Monitor.Exit(lockObj);
                }
            }
        }

        public void UpdateAutoStartup()
        {
            // Invoke runs synchronously on the UI thread, so this can be called from any thread to
            // sync the checkbox with the stored setting.
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.cbAutoStartup.IsChecked = AutoStartupHelper.GetClientAutoStartupSetting();
            }));
        }
        #endregion
    }
}
