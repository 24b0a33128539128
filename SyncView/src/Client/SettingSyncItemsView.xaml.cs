/*
 * Hosts the sync-item settings panel: each label's Loaded handler fills in translated text from
 * MultiLanguage.DataProvider and sets a font size scaled to screen width. The video, photo, music,
 * document and folder-button elements are cached in fields so that a later user-preference change
 * can rerun their sizing through RefreshUI, marshalled onto the UI thread. The shared rateSizeW
 * factor must be recomputed before those refresh methods run. A folder-change button opens a
 * WinForms folder picker owned by the hosting window and writes the accepted path into a sibling
 * TextBlock.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SyncLauncherLibrary;
namespace SyncView.Client
{
    /// <summary>
    /// SettingSyncItemsView.xaml 的交互逻辑
    /// </summary>
    public partial class SettingSyncItemsView : UserControl
    {
        /// <summary>
        /// Each of these fields stays null until the matching Loaded handler runs; the Refresh
        /// methods return early while it is null.
        /// </summary>
        private TextBlock VideoTbk;
        private TextBlock PhotoTbk;
        private TextBlock MusicTbk;
        private TextBlock SyncFileTbk;
        private Button FolderPathChangeBtn;

        /// <summary>
        /// Ratio of the work-area width to 1920 pixels. For example, a 1440-wide work area gives
        /// 0.75, so a 20-point label becomes 15.
        /// </summary>
        private double rateSizeW = 1; 

        public SettingSyncItemsView()
        {
            InitializeComponent();
            rateSizeW = System.Windows.SystemParameters.WorkArea.Width / 1920.0;

            // For Chinese the whole control uses a Chinese font face; child elements inherit it
            // unless they set their own.
            if (MultiLanguage.DataProvider.isChinesseLanguage)
            {
                this.FontFamily = new FontFamily("Microsoft JhengHei");
            }

            rateSizeW = System.Windows.SystemParameters.WorkArea.Width / 1920.0;

            // Passes the preference-change handler to UserPreferenceSubscription together with
            // this control.
            UserPreferenceSubscription.AttachWhileLoaded(this, SystemEvents_UserPreferenceChanged);
        }

        /// <summary>
        /// The event can arrive on a thread other than this control's, so Dispatcher.Invoke runs
        /// RefreshUI synchronously on the UI thread. Any exception is swallowed, and the labels
        /// then keep their previous sizes.
        /// </summary>
        void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    RefreshUI();
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// The scale is recomputed first because each Refresh method reads rateSizeW. Elements that
        /// have not loaded yet are skipped by their own null checks.
        /// </summary>
        private void RefreshUI()
        {
            rateSizeW = System.Windows.SystemParameters.WorkArea.Width / 1920.0;
            RefreshVideoTbk();
            RefreshPhotoTbk();
            RefreshMusicTbk();
            RefreshSyncFileTbk();
            RefreshFolder();
        }

        /// <summary>
        /// Stores the string "true" or "false", not a bool, in the four checkboxes' Tag, so
        /// anything that reads Tag has to compare strings.
        /// </summary>
        public void IsShowAllChangeBtn (bool isShow)
        {
            string tag = isShow ? "true" : "false";
            MusicCB.Tag = tag;
            PhotoCB.Tag = tag;
            VideoCB.Tag = tag;
            FolderCB.Tag = tag;
        }

        private void ChangePathBtn_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the new-folder button restricts the user to choosing an existing folder.
            System.Windows.Forms.FolderBrowserDialog folderBrowser = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowser.ShowNewFolderButton = false;
            // The dialog is owned by this control's HWND, wrapped in OldWindow, so it stays modal
            // to the hosting window.
            System.Windows.Interop.HwndSource hwndSource = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            System.Windows.Forms.IWin32Window win = new OldWindow(hwndSource.Handle);
            System.Windows.Forms.DialogResult result = folderBrowser.ShowDialog(win);
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                Button btn = sender as Button;
                Grid parent = VisualTreeHelper.GetParent(btn) as Grid;

                // A choice is refused when it exactly equals a drive root such as "C:\", exactly
                // equals one of these system or program folders, or begins with a backslash. These
                // are exact, case-sensitive matches, so "C:\Program Files\App" is accepted while
                // "C:\Program Files" is not.
                var drives = Environment.GetLogicalDrives();
                var specialPath = new string[]{
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),Environment.GetFolderPath(Environment.SpecialFolder.Favorites),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                Environment.GetFolderPath(Environment.SpecialFolder.System),Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),Environment.GetFolderPath(Environment.SpecialFolder.Programs)
                };

                if (drives.Contains(folderBrowser.SelectedPath) || specialPath.Contains(folderBrowser.SelectedPath)
                    || folderBrowser.SelectedPath.StartsWith("\\"))
                {
                    CustomerMessageBoxWindow.Show(Application.Current.MainWindow, string.Empty, "Invalid path!", MessageBoxButton.OK);
                    return;
                }

                // Depends on the XAML layout: the path TextBlock must be the fourth child (index
                // 3) of the Grid that contains the clicked button.
                TextBlock pathTextBlock = VisualTreeHelper.GetChild(parent, 3) as TextBlock;
                pathTextBlock.Text = folderBrowser.SelectedPath;
            }
        }

        private void VideoTbk_Loaded(object sender, RoutedEventArgs e)
        {
            TextBlock tbk = sender as TextBlock;
            tbk.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Video);
            VideoTbk = tbk;
            RefreshVideoTbk();
        }
        /// <summary>
        /// The base size is 20 × scale, and Dutch uses 18 × scale. At a 1920-wide work area that
        /// gives 20 or 18; at 1280 it gives about 13.3 or 12.
        /// </summary>
        private void RefreshVideoTbk()
        {
            var tbk = this.VideoTbk;
            if (tbk == null)
                return;
            tbk.FontSize = 20.0 * rateSizeW;
            if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("nl"))
            {
                tbk.FontSize = 18.0 * rateSizeW;
            }
        }

        private void PhotoTbk_Loaded(object sender, RoutedEventArgs e)
        {
            TextBlock tbk = sender as TextBlock;
            tbk.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Picture);
            PhotoTbk = tbk;
            RefreshPhotoTbk();
        }
        private void RefreshPhotoTbk()
        {
            var tbk = this.PhotoTbk;
            if (tbk == null)
                return;
            tbk.FontSize = 20.0 * rateSizeW;
            if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("nl"))
            {
                tbk.FontSize = 18.0 * rateSizeW;
            }
        }

        private void MusicTbk_Loaded(object sender, RoutedEventArgs e)
        {
            TextBlock tbk = sender as TextBlock;
            tbk.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Music);
            MusicTbk = tbk;
            RefreshMusicTbk();
        }
        private void RefreshMusicTbk()
        {
            var tbk = this.MusicTbk;
            if (tbk == null)
                return;
            tbk.FontSize = 20.0 * rateSizeW;
            if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("nl"))
            {
                tbk.FontSize = 18.0 * rateSizeW;
            }
        }

        /// <summary>
        /// These three labels are not cached, so their size is fixed at load time and is not
        /// updated by RefreshUI.
        /// </summary>
        private void MyFavoritesTbk_Loaded(object sender, RoutedEventArgs e)
        {
            TextBlock tbk = sender as TextBlock;
            tbk.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.MyFavorites);
            tbk.FontSize = 20.0 * rateSizeW;
        }

        private void ContactTbk_Loaded(object sender, RoutedEventArgs e)
        {
            TextBlock tbk = sender as TextBlock;
            tbk.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Contact);
            tbk.FontSize = 20.0 * rateSizeW;
        }

        private void CalendarTbk_Loaded(object sender, RoutedEventArgs e)
        {
            TextBlock tbk = sender as TextBlock;
            tbk.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Calendar);
            tbk.FontSize = 20.0 * rateSizeW;
        }

        private void SyncFileTbk_Loaded(object sender, RoutedEventArgs e)
        {
            TextBlock tbk = sender as TextBlock;
            tbk.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Document);
            SyncFileTbk = tbk;
            RefreshSyncFileTbk();
        }
        private void RefreshSyncFileTbk()
        {
            var tbk = this.SyncFileTbk;
            if (tbk == null)
                return;
            tbk.FontSize = 20.0 * rateSizeW;
            if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("nl"))
            {
                tbk.FontSize = 18.0 * rateSizeW;
            }
        }

        private void FolderPathChangeBtn_Loaded(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            btn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Modify);
            FolderPathChangeBtn = btn;
            RefreshFolder();
        }
        /// <summary>
        /// The button gets its own size of 17 × scale only for Dutch; otherwise it inherits from
        /// the control. Setting the control's FontSize to 20 × scale affects every descendant that
        /// has no explicit size.
        /// </summary>
        private void RefreshFolder()
        {
            var btn =this.FolderPathChangeBtn;
            if (btn == null)
                return;
            if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("nl"))
            {
                btn.FontSize = 17.0 * rateSizeW;
            }
            this.FontSize = 20.0 * rateSizeW;
        }

        private void FolderCB_Loaded(object sender, RoutedEventArgs e)
        {
            //Customize checkbox font style
            CheckBox cb = sender as CheckBox;

            // Chinese text uses a bold Chinese face and other languages use Arial; both are white.
            if (MultiLanguage.DataProvider.isChinesseLanguage)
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
            // Like RefreshFolder, this sets the size on the whole control rather than on the
            // checkbox.
            this.FontSize = 20.0 * rateSizeW;
        }

        /// <summary>
        /// Adapts a raw window handle to the WinForms IWin32Window interface so that a WPF host can
        /// serve as the FolderBrowserDialog owner.
        /// </summary>
        private class OldWindow : System.Windows.Forms.IWin32Window
        {
            IntPtr _handle;

            public OldWindow(IntPtr handle)
            {
                _handle = handle;
            }

            #region IWin32Window Members

            /// <summary>
            /// Implemented explicitly, so Handle can only be read through an IWin32Window
            /// reference.
            /// </summary>
            IntPtr System.Windows.Forms.IWin32Window.Handle
            {
                get { return _handle; }
            }

            #endregion
        }

    }
}
