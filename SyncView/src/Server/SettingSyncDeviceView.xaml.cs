/*
 * Lets the user pick and open the folders used for music, pictures, videos and documents, each
 * shown in its own TextBlock beside a change button. A change button opens a folder browser owned
 * by this window. The chosen path is rejected if it is a drive root, one of a list of system
 * folders, a path starting with a backslash, a path overlapping another type's folder, or a folder
 * whose subfolders cannot be listed. An accepted path is written into the row's TextBlock, which
 * later overlap checks and click-to-open both read. Labels are localized, and font sizes follow
 * the work-area width with per-language reductions.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SyncView.Server
{
    /// <summary>
    /// SettingSyncDeviceView.xaml 的交互逻辑
    /// </summary>
    public partial class SettingSyncDeviceView : UserControl
    {
        public SettingSyncDeviceView()
        {
            InitializeComponent();
            // Both write to named elements, so they must follow InitializeComponent.
            MultiLanguageLab();
            RefreshUI();
            UserPreferenceSubscription.AttachWhileLoaded(this, SystemEvents_UserPreferenceChanged);
        }

        void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            try
            {
                // Invoke runs ResizeFont on the UI thread and waits for it; any failure is
                // swallowed.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    RefreshUI();
                }));
            }
            catch
            {
            }
        }

        private void RefreshUI()
        {
            ResizeFont();
        }

        private void MultiLanguageLab()
        {
            MusicLable.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Music);
            MusicPathChangeBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Modify);

            PhotoLable.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Picture);
            PhotoPathChangeBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Modify);

            VideoLable.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Video);
            VideoPathChangeBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Modify);

            SyncFileLable.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Document);
            FolderPathChangeBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Modify);

            // Chinese languages get a different font family for the whole control.
            if (MultiLanguage.DataProvider.isChinesseLanguage)
            {
                FontFamily = new System.Windows.Media.FontFamily("Microsoft JhengHei");
            }
        }

        private void ResizeFont()
        {
            // Scale factor from the work-area width: 1.0 at 1920 and 0.75 at 1440, where a
            // 20-point label becomes 15.
            double rateSizeW = SystemParameters.WorkArea.Width / 1920.0;

            // Base sizes for every language are labels 20, path text 18 and button text 20, each
            // times the factor. The chain below then lowers some of them for particular languages.
            MusicLable.FontSize = 20.0 * rateSizeW;
            MusicDir.FontSize = 18.0 * rateSizeW;
            // Setting the inherited TextBlock.FontSize on the button sizes the text inside it.
            MusicPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 20.0 * rateSizeW);

            PhotoLable.FontSize = 20.0 * rateSizeW;
            PhotoDir.FontSize = 18.0 * rateSizeW;
            PhotoPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 20.0 * rateSizeW);

            VideoLable.FontSize = 20.0 * rateSizeW;
            VideoDir.FontSize = 18.0 * rateSizeW;
            VideoPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 20.0 * rateSizeW);

            SyncFileLable.FontSize = 20.0 * rateSizeW;
            SyncFileDir.FontSize = 18.0 * rateSizeW;
            FolderPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 20.0 * rateSizeW);

            // At most one branch matches, since the language is a single string. For Dutch at a
            // 1920 work area, labels drop to 16 and buttons to 18, while path text stays 18.
            // Languages not listed keep the base sizes.
            if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("nl"))
            {
                MusicLable.FontSize = 16.0 * rateSizeW;
                PhotoLable.FontSize = 16.0 * rateSizeW;
                VideoLable.FontSize = 16.0 * rateSizeW;
                SyncFileLable.FontSize = 16.0 * rateSizeW;

                MusicPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 18.0 * rateSizeW);
                PhotoPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 18.0 * rateSizeW);
                VideoPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 18.0 * rateSizeW);
                FolderPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 18.0 * rateSizeW);
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("cs"))
            {
                MusicPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 16.0 * rateSizeW);
                PhotoPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 16.0 * rateSizeW);
                VideoPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 16.0 * rateSizeW);
                FolderPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 16.0 * rateSizeW);
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("pl"))
            {
                MusicPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 14.0 * rateSizeW);
                PhotoPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 14.0 * rateSizeW);
                VideoPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 14.0 * rateSizeW);
                FolderPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 14.0 * rateSizeW);
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("es"))
            {
                MusicLable.FontSize = 17.0 * rateSizeW;
                PhotoLable.FontSize = 17.0 * rateSizeW;
                VideoLable.FontSize = 17.0 * rateSizeW;
                SyncFileLable.FontSize = 17.0 * rateSizeW;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("fr"))
            {
                MusicLable.FontSize = 18.0 * rateSizeW;
                PhotoLable.FontSize = 18.0 * rateSizeW;
                VideoLable.FontSize = 18.0 * rateSizeW;
                SyncFileLable.FontSize = 18.0 * rateSizeW;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("hu"))
            {
                MusicLable.FontSize = 16.0 * rateSizeW;
                PhotoLable.FontSize = 16.0 * rateSizeW;
                VideoLable.FontSize = 16.0 * rateSizeW;
                SyncFileLable.FontSize = 16.0 * rateSizeW;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("it"))
            {
                MusicLable.FontSize = 17.0 * rateSizeW;
                PhotoLable.FontSize = 17.0 * rateSizeW;
                VideoLable.FontSize = 17.0 * rateSizeW;
                SyncFileLable.FontSize = 17.0 * rateSizeW;

                MusicPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 18.0 * rateSizeW);
                PhotoPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 18.0 * rateSizeW);
                VideoPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 18.0 * rateSizeW);
                FolderPathChangeBtn.SetValue(TextBlock.FontSizeProperty, 18.0 * rateSizeW);
            }
        }

        /// <summary>
        /// Hidden rather than Collapsed keeps each button's layout space, so rows do not shift when
        /// the buttons are hidden.
        /// </summary>
        public void IsShowAllChangeBtn(bool isShow)
        {
            MusicPathChangeBtn.Visibility = isShow ? Visibility.Visible : Visibility.Hidden;
            PhotoPathChangeBtn.Visibility = isShow ? Visibility.Visible : Visibility.Hidden;
            VideoPathChangeBtn.Visibility = isShow ? Visibility.Visible : Visibility.Hidden;
            FolderPathChangeBtn.Visibility = isShow ? Visibility.Visible : Visibility.Hidden;
        }

        private void ChangePathBtn_Click(object sender, RoutedEventArgs e)
        {
            // The clicked CustomerButton, whose Tag names the media type for the overlap check. If
            // the event came from another element, source is null and only the root, system-folder
            // and backslash checks apply.
            var source = e.Source as CustomerButton;

            System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            // Only existing folders can be picked; the dialog offers no way to create one.
            folderDialog.ShowNewFolderButton = false;
            // The WinForms dialog needs an IWin32Window owner, so this control's window handle is
            // wrapped in OldWindow and the dialog is modal to that window.
            System.Windows.Interop.HwndSource hwndSource = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            System.Windows.Forms.IWin32Window win = new OldWindow(hwndSource.Handle);
            System.Windows.Forms.DialogResult result = folderDialog.ShowDialog(win);
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                //设置环境变量路径，防止用户选择到C盘
                Grid parent = sender as Grid;

                // These folders are compared by whole string, so a subfolder of one of them is not
                // rejected by this list.
                var specialDirs = new[]{
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),//(C:\Documents and Settings\username\Application Data)(Windows 7:C:\Users\username\AppData\Roaming)
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),//(C:\Documents and Settings\All Users\Application Data)(Windows 7:C:\ProgramData)
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),//公共程序安装 C:\Program Files\Common Files，(C:\Program Files\Common Files)
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),//(C:\Program Files (x86)\Common Files)
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),//(C:\Documents and Settings\All Users\Start Menu\Programs)(Windows 7 :C:\ProgramData\Microsoft\Windows\Start Menu\Programs)  不存在
                    Environment.GetFolderPath(Environment.SpecialFolder.Favorites),//<user name>\Favorites目录，(Win7 : C:\Users\username\Favorites）
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),//(C:\Program Files)
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),//(C:\Program Files (x86))
                    Environment.GetFolderPath(Environment.SpecialFolder.System),//system32 目录(C:\WINDOWS\system32)
                    Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),//(C:\Windows\SysWOW64)
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),//C:\WINDOWS                   
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),//开始》程序》中的目录，(C:\Documents and Settings\username\「开始」菜单\程序) 不存在
                };

                // A whole drive is rejected when the selected path equals one of these roots
                // exactly.
                var logicalDrives = Environment.GetLogicalDrives();//磁盘根目录

                // A leading backslash covers network paths of the form \\server\share.
                if (logicalDrives.Contains(folderDialog.SelectedPath) || specialDirs.Contains(folderDialog.SelectedPath) || folderDialog.SelectedPath.StartsWith("\\"))
                {
                    CustomerMessageBoxWindow.Show(App.Current.MainWindow, string.Empty, MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.InvalidPath), MessageBoxButton.OK);
                    return;
                }


                //判断选择的路径和已存在的路径是否存在，存在和无权限访问弹出错误
                if (source != null)
                {
                    // If the tag is none of Music, Video, Photo or Document, CheckPathExist skips
                    // no type and compares the path against all four.
                    var type = source.Tag.ToString();

                    // The overlap check runs first; CheckInvalidPath tries to list the folder only
                    // when there is no overlap.
                    if (CheckPathExist(type, folderDialog.SelectedPath) || CheckInvalidPath(folderDialog.SelectedPath))
                    {
                        CustomerMessageBoxWindow.Show(App.Current.MainWindow, string.Empty, MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.InvalidPath), MessageBoxButton.OK);
                        return;
                    }
                }

                //更新界面UI                     
                TextBlock tb = VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(parent, 1), 1), 0) as TextBlock;
                tb.Text = folderDialog.SelectedPath;
            }
        }

        private bool CheckPathExist(string type, string path)
        {
            // The current type is skipped, so picking a type's own folder again passes, and so is a
            // type with no folder yet. Overlap means equal, or either path containing the other as a
            // substring.
            var types = new[] { "Music", "Video", "Photo", "Document" };

            foreach (var t in types)
            {
                if (t != type)
                {
                    var tPath = GetPathByType(t);

                    // Example: with Music at D:\Media, choosing either D:\Media\Photos or
                    // D:\Media2 for Photo is rejected, since one string contains the other. The
                    // comparison is case-sensitive.
                    if (!string.IsNullOrEmpty(tPath) && (path == tPath || tPath.Contains(path) || path.Contains(tPath)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when the folder's subfolders cannot be listed for any reason, such as
        /// denied access or a missing path. The listing itself is discarded.
        /// </summary>
        private bool CheckInvalidPath(string currentDir)
        {
            try
            {
                Directory.GetDirectories(currentDir);
            }
            catch (Exception)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads whatever the type's TextBlock currently shows; an unknown type gives an empty
        /// string, which CheckPathExist skips.
        /// </summary>
        private string GetPathByType(string type)
        {
            if (type == "Music")
            {
                return MusicDir.Text;
            }
            else if (type == "Video")
            {
                return VideoDir.Text;
            }
            else if (type == "Photo")
            {
                return PhotoDir.Text;
            }
            else if (type == "Document")
            {
                return SyncFileDir.Text;
            }

            return string.Empty;
        }

        /// <summary>
        /// Clicking a row opens its folder through the shell, but only when the shown path exists
        /// as a directory. The other three handlers do the same for their own rows.
        /// </summary>
        private void music_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Directory.Exists(MusicDir.Text))
            {
                System.Diagnostics.Process.Start(MusicDir.Text);
            }
        }

        private void photo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Directory.Exists(PhotoDir.Text))
            {
                System.Diagnostics.Process.Start(PhotoDir.Text);
            }
        }

        private void video_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Directory.Exists(VideoDir.Text))
            {
                System.Diagnostics.Process.Start(VideoDir.Text);
            }
        }

        private void syncfile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Directory.Exists(SyncFileDir.Text))
            {
                System.Diagnostics.Process.Start(SyncFileDir.Text);
            }
        }

        /// <summary>
        /// Mouse.OverrideCursor applies to the whole application. It is left alone while this
        /// control shows the wait cursor, so a busy state is not masked.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                //忙状态，则不设置Override
                if (this.Cursor != Cursors.Wait)
                {
                    Mouse.OverrideCursor = Cursors.Hand;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Mirrors Grid_MouseEnter, putting back the arrow on leave under the same busy check.
        /// </summary>
        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                //忙状态，则不设置Override
                if (this.Cursor != Cursors.Wait)
                {
                    Mouse.OverrideCursor = Cursors.Arrow;
                }
            }
            catch
            {
            }
        }

        // Wraps a window handle so that WinForms dialogs can use a WPF window as owner.
        class OldWindow : System.Windows.Forms.IWin32Window
        {
            /// <summary>
            /// The WPF window's handle, returned unchanged through the explicit IWin32Window.Handle
            /// implementation.
            /// </summary>
            IntPtr _handle;
            public OldWindow(IntPtr handle)
            {
                _handle = handle;
            }

            #region IWin32Window Members

            IntPtr System.Windows.Forms.IWin32Window.Handle
            {
                get { return _handle; }
            }
            #endregion
        }
    }
}
