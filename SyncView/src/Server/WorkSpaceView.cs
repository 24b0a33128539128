/*
 * Hosts the server workspace window, which shows either an init view or the main page. ViewState
 * records which child view last raised Loaded, and that choice picks the window size. Sizes are
 * design values for a 1920-wide work area, scaled by the work-area width, and are recomputed on
 * user-preference changes while the window is visible. A window-procedure hook installed in
 * SourceInitialized and removed on Closed turns message 1430 with wParam 301 into a call to the
 * view model's NotifyClient. Moving the window re-centres its owned windows, and closing it shuts
 * down the application.
 */
namespace SyncView.Server
{
    /// <summary>
    /// WorkSpaceView.xaml 的互動邏輯
    /// </summary>
    public partial class WorkSpaceView : System.Windows.Window
    {
        public double rateSizeW = 1.0;
        public double rateSizeH = 1.0;
        private System.Windows.Interop.HwndSource hwndSrc;
        /// <summary>
        /// Stays none until a child view's Loaded handler sets it; in that state RefreshUI changes
        /// no size.
        /// </summary>
        enum ViewState
        {
            none,
            MainPage,
            InitView
        }
        System.Windows.Controls.Grid initViewGrid;
        ViewState CurState = ViewState.none;
        public WorkSpaceView()
        {
            InitializeComponent();
            // Computed here as well, so Loaded handlers that run before any RefreshUI already have
            // a scale.
            this.rateSizeW = System.Windows.SystemParameters.WorkArea.Width / 1920;
            rateSizeH = this.rateSizeW;
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;
            // Pairs with the AddHook in MainWindow_SourceInitialized.
            Closed += RemoveWndProcHook;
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
            this.rateSizeW = System.Windows.SystemParameters.WorkArea.Width / 1920;
            rateSizeH = this.rateSizeW;
            // A hidden window is not resized here; MainPageView_Loaded sets its size before making
            // it visible.
            if (this.Visibility == System.Windows.Visibility.Visible)
            {
                if (this.CurState == ViewState.MainPage)
                {
                    // 1536 x 911 at 1920 width; a 1280 work area gives 1024 x 607.3.
                    this.Width = 1536 * rateSizeW;
                    this.Height = 911 * rateSizeH;
                }
                else if (this.CurState == ViewState.InitView)
                {
                    // initViewGrid is set only by InitView_Loaded.
                    if (initViewGrid != null)
                    {
                        var border = System.Windows.Media.VisualTreeHelper.GetChild(initViewGrid, 0) as System.Windows.Controls.Border;
                        // The top margin of +30 and the bottom margin of -30, both scaled, shift
                        // the border down without changing the space it takes.
                        border.Margin = new System.Windows.Thickness(0, 30 * rateSizeH, 0, -30 * rateSizeH);
                    }
                    this.Width = 640 * rateSizeW;
                    this.Height = (340) * rateSizeH;
                }
            }
        }

        /// <summary>
        /// Only message 1430 is handled, and it is marked handled whatever wParam carries; all
        /// other messages pass through with handled left unchanged.
        /// </summary>
        private System.IntPtr WndProc(System.IntPtr hWnd, int msg, System.IntPtr wParam, System.IntPtr lParam, ref bool handled)
        {
            const int WM_NOTIFY_MESSAGE = 1430;
            const int NOTIFY_CLIENT_CODE = 301;

            if (msg == WM_NOTIFY_MESSAGE)
            {
                try
                {
                    int ret = (int)wParam;
                    if (ret == NOTIFY_CLIENT_CODE)
                    {
                        // An exception here, such as a DataContext of another type, is swallowed
                        // by the catch below.
                        var vm = (SyncViewModel.Server.WorkSpaceViewModel)this.DataContext;
                        vm.NotifyClient();
                    }
                }
                catch (System.Exception)
                {
                }
                handled = true;
            }
            return System.IntPtr.Zero;
        }

        private void MainWindow_SourceInitialized(object sender, System.EventArgs e)
        {
            // SourceInitialized is the first point where the window has an HwndSource; it is kept
            // in a field for RemoveWndProcHook.
            hwndSrc = (System.Windows.Interop.HwndSource)System.Windows.PresentationSource.FromVisual(this);
            hwndSrc.AddHook(new System.Windows.Interop.HwndSourceHook(WndProc));
        }

        private void MainPageView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.CurState = ViewState.MainPage;
            // The window stays hidden while its size and position change, then is shown in its
            // final place.
            Visibility = System.Windows.Visibility.Hidden;
            this.Width = 1536 * rateSizeW;
            this.Height = 911 * rateSizeH;
            var mpv = sender as MainPageView;
            mpv.ClientOnLine += mpv_ClientOnLine;
            // Centres the window in the work area; for example, a 1920 x 1040 area and a 1536 x
            // 911 window give Left 192 and Top 64.5.
            this.Left = (System.Windows.SystemParameters.WorkArea.Width - this.Width) / 2;
            this.Top = (System.Windows.SystemParameters.WorkArea.Height - this.Height) / 2;
            this.Visibility = System.Windows.Visibility.Visible;

        }

        private void mpv_ClientOnLine(object sender, System.EventArgs e)
        {
            System.Console.WriteLine("mpv_ClientOnLine");
            // Brings the window back and restores it if it was minimized when the main page
            // reports a client online.
            this.Show();
            this.WindowState = System.Windows.WindowState.Normal;
        }

        private void InitView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.CurState = ViewState.InitView;
            var grid = sender as System.Windows.Controls.Grid;
            this.initViewGrid = grid;
            var border = System.Windows.Media.VisualTreeHelper.GetChild(grid, 0) as System.Windows.Controls.Border;
            border.Margin = new System.Windows.Thickness(0, 30 * rateSizeH, 0, -30 * rateSizeH);
            this.Width = 640 * rateSizeW;
            this.Height = (340) * rateSizeH;
            this.Left = (System.Windows.SystemParameters.WorkArea.Width - this.Width) / 2;
            this.Top = (System.Windows.SystemParameters.WorkArea.Height - this.Height) / 2;

        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException when the left button is not down; the
                // catch ignores it.
                this.DragMove();
            }
            catch (System.InvalidOperationException)
            {
            }
            catch (System.Exception)
            {
            }
        }

        private void Window_LocationChanged(object sender, System.EventArgs e)
        {
            try
            {
                foreach (System.Windows.Window win in this.OwnedWindows)
                {
                    // Each owned window is kept centred over this one; for example, a 640-wide
                    // child over a 1536-wide parent sits 448 from its left edge.
                    win.Top = this.Top + (this.ActualHeight - win.ActualHeight) / 2;
                    win.Left = this.Left + (this.ActualWidth - win.ActualWidth) / 2;
                }
            }
            catch
            {
            }
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            try
            {
                // Closing this window ends the whole application, owned windows included.
                System.Windows.Application.Current.Shutdown();
            }
            catch
            {
            }
        }

        private void RemoveWndProcHook(object sender, System.EventArgs e)
        {
            if (hwndSrc != null)
            {
                // A new HwndSourceHook for the same method on the same instance compares equal, so
                // this removes the hook that was added.
                hwndSrc.RemoveHook(new System.Windows.Interop.HwndSourceHook(WndProc));
            }
        }
    }
}
