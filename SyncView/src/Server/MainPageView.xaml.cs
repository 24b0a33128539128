/*
 * Code-behind for the server main page that shows the InputPasswordDialog, SyncInitDialog,
 * ConflictTableDialog and ProgressDialog windows, each sharing this view's DataContext and owned
 * by the application's main window. Each *_IsEnabledChanged handler reads changes of a boolean
 * IsEnabled value as open and close signals, with a per-handler flag that ignores the first
 * true-to-false change. The handlers keep at most one live instance per dialog field, closing any
 * earlier one before making a new one (except the conflict dialog). Font sizes follow the work
 * area width, and a first-run flag opens the tutorial once through a short DispatcherTimer.
 */
using MultiLanguage;
using SyncLauncherLibrary;
using SyncMetaData;
using SyncView.Tutorial;
using SyncViewModel;
using SyncViewModel.Server;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SyncView.Server
{
    /// <summary>
    /// MainPageView.xaml 的互動邏輯
    /// </summary>
    public partial class MainPageView : UserControl
    {
        /// <summary>
        /// Each dialog field holds the dialog opened by its handler; a field is set to null only
        /// when that handler's own close branch runs.
        /// </summary>
        private InputPasswordDialog passwordDialog;
        private SyncInitDialog syncInitDialog;
        /// <summary>
        /// Static, so every MainPageView instance shares one tutorial window, and a visible one is
        /// reactivated instead of duplicated.
        /// </summary>
        private static TutorialWindow TutorialWindow;
        /// <summary>
        /// Created only on a run where the initialized setting is false; otherwise it stays null.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer TutorialTimer;
        public MainPageView()
        {
            InitializeComponent();
            SyncBtnTb.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Sync);
            pTitle.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.WaitClientConnect);
            PContect.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.CommandContect);

            // Only the font family changes for Chinese; the translated strings above are set
            // either way.
            if (DataProvider.isChinesseLanguage)
            {
                this.FontFamily = new FontFamily("Microsoft JhengHei");
            }
            //視窗大小改變
            this.RefreshUI     ();
            //系統解析度改變
            UserPreferenceSubscription.AttachWhileLoaded(this, SystemEvents_UserPreferenceChanged);
            //系統退出事件
            System.Windows.Application.Current.Exit += new ExitEventHandler(Current_Exit);

            // The flag is written before the tutorial opens, so a later construction that reads it
            // as true skips the tutorial.
            if (!SettingHelper.GetInitializedValue())
            {
                SettingHelper.SetInitializeValue(true);
                this.TutorialTimer = new System.Windows.Threading.DispatcherTimer();
                this.TutorialTimer.Tick += TutorialTimer_Tick;
                // TimeSpan(long) counts ticks, so 1000 ticks is 0.1 ms. The tick comes almost at
                // once, but from the dispatcher after the constructor has returned, not from
                // inside it.
                this.TutorialTimer.Interval = new TimeSpan(1000);
                this.TutorialTimer.Start();
            }
        }

        /// <summary>
        /// Stopping first makes the timer show the tutorial only once.
        /// </summary>
        private void TutorialTimer_Tick(object sender, EventArgs e)
        {
            TutorialTimer.Stop();
            this.ShowTutorialWindow();
        }

        /// <summary>
        /// UserPreferenceChanged may arrive off the UI thread, so RefreshUI is marshalled through
        /// Dispatcher.Invoke; any exception, such as from a dispatcher that is shutting down, is
        /// ignored.
        /// </summary>
        void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            try
            {
                this.Dispatcher.Invoke(new System.Action(() => {
                    RefreshUI();
                }));
            }
            catch { }
        }

        private void RefreshUI()
        {
            // Sizes scale against a 1920-wide work area. Example: a 1280-wide work area gives
            // 0.667, so SyncBtn gets 13.3, pTitle 20 and PContect 13.3.
            double FrameScale = SystemParameters.WorkArea.Width / 1920;

            //SyncBtn字大小
            this.SyncBtn.FontSize = 20 * FrameScale;

            //指揮套字大小
            this.pTitle.FontSize = 30 * FrameScale;
            this.PContect.FontSize = 20 * FrameScale;
        }

        /// <summary>
        /// False until the first true-to-false change, which this handler only records; after that,
        /// a false-to-true change shows the error.
        /// </summary>
        private bool firstEnabled;

        private void ShowServerConfFail_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine("ShowServerConfFail Old Value " + e.OldValue + " new Value " + e.NewValue + " Value " + e.Property);
            // Sequence example: true→false sets the flag and returns; a later false→true shows the
            // message; a true→false after that does nothing here.
            if (((bool)e.OldValue) == true && ((bool)e.NewValue) == false && firstEnabled == false)
            {
                firstEnabled = true;
                return;
            }

            if (((bool)e.OldValue) == false && ((bool)e.NewValue) == true && firstEnabled == true)
            {
                if (this.syncInitDialog != null)
                {
                    this.syncInitDialog.Close();
                }

                if (this.progressDialog != null)
                {
                    this.progressDialog.Close();
                }

                // The two open dialogs are closed and the main window restored so the error box is
                // shown over a normal window, not behind dialogs.
                System.Windows.Application.Current.MainWindow.WindowState = WindowState.Normal;
                MessageBoxResult r;
                if (this.ErrorMsg.Text != DataProvider.GetTranslatedStr(DataProvider.QueryData.SyncCountOver))
                {
                    r = CustomerMessageBoxSelfCloseWindow.Show(System.Windows.Application.Current.MainWindow, "Smart Sync", this.ErrorMsg.Text, MessageBoxButton.OK);
                }
                else
                {
                    r = CustomerMessageBoxSelfCloseWindow.Show(System.Windows.Application.Current.MainWindow, "Smart Sync", this.ErrorMsg.Text, MessageBoxButton.OK);
                }

                // Confirming the box sends SyncState.Init through stateChangeBtn's command,
                // returning the view model to its start state.
                if (r == MessageBoxResult.OK)
                {
                    this.stateChangeBtn.Command.Execute(SyncState.Init);
                }
            }
        }

        /// <summary>
        /// Same first-change rule as firstEnabled, for the password dialog.
        /// </summary>
        private bool firstPasswordEnable;

        private void ShowPassword_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine("ShowPassword Old Value " + e.OldValue + " new Value " + e.NewValue + " Value " + e.Property);
            if (((bool)e.OldValue) == true && ((bool)e.NewValue) == false && firstPasswordEnable == false)
            {
                firstPasswordEnable = true;
                return;
            }

            // Any existing dialog is closed first, so at most one password dialog is held in
            // passwordDialog. The new one shares this view's DataContext.
            if (((bool)e.OldValue) == false && ((bool)e.NewValue) == true && firstPasswordEnable == true)
            {
                if (this.passwordDialog != null)
                {
                    this.passwordDialog.Close();
                }

                this.passwordDialog = new InputPasswordDialog();
                this.passwordDialog.DataContext = this.DataContext;
                this.passwordDialog.Owner = System.Windows.Application.Current.MainWindow;
                if (this.passwordDialog != null)
                {
                    this.passwordDialog.Show();
                }
            }

            // Closing also clears passwordDialog, so the next enable starts from a fresh dialog.
            if (((bool)e.OldValue) == true && ((bool)e.NewValue) == false && firstPasswordEnable == true)
            {
                //關閉對話方塊
                if (this.passwordDialog != null)
                {
                    this.passwordDialog.Close();
                    this.passwordDialog = null;
                }
            }
        }

        /// <summary>
        /// The PathValidBtn command acts as the gate: with no command the click does nothing, and
        /// when it cannot execute, the path message is shown with a hint to check the sync path,
        /// and syncing does not start.
        /// </summary>
        private void SyncBtn_Click(object sender, RoutedEventArgs e)
        {
            if (PathValidBtn.Command == null)
                return;
            if (!PathValidBtn.Command.CanExecute(null))
            {
                CustomerMessageBoxWindow.Show(Application.Current.MainWindow, DataProvider.GetTranslatedStr(DataProvider.QueryData.ConfigUncompletedServer), PathValidMsgText.Text + DataProvider.GetTranslatedStr(DataProvider.QueryData.ClickCheckSyncPath), MessageBoxButton.OK);
                return;
            }

            // Only reached once the path check's CanExecute returned true.
            SyncCMDBtn.Command.Execute(null);
        }

        private bool firstSyncInitEnable;

        private void ShowSyncInit_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine("ShowSyncInit Old Value " + e.OldValue + " new Value " + e.NewValue + " Value " + e.Property);
            if (((bool)e.OldValue) == true && ((bool)e.NewValue) == false && firstSyncInitEnable == false)
            {
                firstSyncInitEnable = true;
                return;
            }

            // Any earlier dialog is closed before the new one replaces it in the field, so only
            // one first-sync dialog stays open.
            if (((bool)e.OldValue) == false && ((bool)e.NewValue) == true && firstSyncInitEnable == true)
            {
                if (this.syncInitDialog != null)
                {
                    this.syncInitDialog.Close();
                }

                this.syncInitDialog = new SyncInitDialog();
                this.syncInitDialog.Owner = System.Windows.Application.Current.MainWindow;
                this.syncInitDialog.DataContext = this.DataContext;
                if (this.syncInitDialog != null)
                {
                    // Cancelling the first-sync dialog stops the view model's update monitor
                    // through syncInitDialog_OnCancel.
                    this.syncInitDialog.OnCancel += syncInitDialog_OnCancel;
                    this.syncInitDialog.Show();

                    // When the main window is minimized, the owned dialog is shown and the window
                    // is set to Normal and then back to Minimized, so it ends minimized as before.
                    if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
                    {
                        Application.Current.MainWindow.WindowState = WindowState.Normal;
                        Application.Current.MainWindow.WindowState = WindowState.Minimized;
                    }
                }
            }

            // Closing also clears the field, so the next false-to-true change creates a new
            // dialog.
            if (((bool)e.OldValue) == true && ((bool)e.NewValue) == false && firstSyncInitEnable == true)
            {
                //關閉對話方塊
                if (this.syncInitDialog != null)
                {
                    this.syncInitDialog.Close();
                    this.syncInitDialog = null;
                }
            }
        }

        private void syncInitDialog_OnCancel()
        {
            try
            {
                // If DataContext is not a MainPageViewModel the cast throws, and the catch ignores
                // it, so cancelling then has no effect on the view model.
                MainPageViewModel vm = (MainPageViewModel)this.DataContext;
                if (vm != null)
                {
                    vm.StopUpdateMonitor();
                }
            }
            catch { }
        }

        /// <summary>
        /// Same first-change rule as the other handlers, for the conflict table dialog.
        /// </summary>
        private bool firstConflictEnable;
        private void ShowConflictTable_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine("ShowConflictTable Old Value " + e.OldValue + " new Value " + e.NewValue + " Value " + e.Property);
            if (((bool)e.OldValue) == true && ((bool)e.NewValue) == false && firstConflictEnable == false)
            {
                firstConflictEnable = true;
                return;
            }

            if (((bool)e.OldValue) == false && ((bool)e.NewValue) == true && firstConflictEnable == true)
            {
                // Unlike the other dialogs, an earlier conflictDialog is not closed here. It is only
                // replaced in the field.
                this.conflictDialog = new ConflictTableDialog();
                this.conflictDialog.DataContext = this.DataContext;
                this.conflictDialog.Owner = System.Windows.Application.Current.MainWindow;
                if (this.conflictDialog != null)
                {
                    this.conflictDialog.Show();
                }
            }

            // Closes only the dialog held in the field; a dialog replaced earlier by a new one is
            // no longer reachable here.
            if (((bool)e.OldValue) == true && ((bool)e.NewValue) == false && firstConflictEnable == true)
            {
                //關閉對話方塊
                if (this.conflictDialog != null)
                {
                    this.conflictDialog.Close();
                    this.conflictDialog = null;
                }
            }
        }

        /// <summary>
        /// Same first-change rule as the other handlers, for the progress dialog.
        /// </summary>
        private bool firstShowProgressDialog;
        private void ShowProgressDialog_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine("howProgressDialog Old Value " + e.OldValue + " new Value " + e.NewValue + " Value " + e.Property);
            if (((bool)e.OldValue) == true && ((bool)e.NewValue) == false && firstShowProgressDialog == false)
            {
                firstShowProgressDialog = true;
                return;
            }

            if (((bool)e.OldValue) == false && ((bool)e.NewValue) == true && firstShowProgressDialog == true)
            {
                if (this.progressDialog != null)
                {
                    this.progressDialog.Close();
                }

                // Follows the same close-then-replace order as the first-sync dialog, including
                // the minimized-window steps below.
                this.progressDialog = new ProgressDialog();
                this.progressDialog.Owner = System.Windows.Application.Current.MainWindow;
                this.progressDialog.DataContext = this.DataContext;
                if (this.progressDialog != null)
                {
                    this.progressDialog.Show();

                    if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
                    {
                        Application.Current.MainWindow.WindowState = WindowState.Normal;
                        Application.Current.MainWindow.WindowState = WindowState.Minimized;
                    }
                }
            }

            if (((bool)e.OldValue) == true && ((bool)e.NewValue) == false && firstShowProgressDialog == true)
            {
                //關閉對話方塊
                if (this.progressDialog != null)
                {
                    this.progressDialog.Close();
                    this.progressDialog = null;
                }
            }
        }

        private ConflictTableDialog conflictDialog;
        private ProgressDialog progressDialog;

        /// <summary>
        /// Closing the main window from this command ends the session; Current_Exit then disposes
        /// the view model if the application exits.
        /// </summary>
        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Application.Current.MainWindow.Close();
        }

        /// <summary>
        /// This command only minimizes the main window; it never maximizes or restores it.
        /// </summary>
        private void Zoom_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            System.Windows.Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// A newly selected tab hides the waiting panel. With no added items, the count test
        /// decides whether any tabs are left.
        /// </summary>
        private void GroupTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                this.WaitInfoGrid.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                // Example: one tab in Items and one removed item gives 0, so the waiting panel is
                // shown again; with three tabs and one removed, the result is 2 and the presenter
                // is enabled instead.
                if (this.GroupTab.Items.Count - e.RemovedItems.Count == 0)
                {
                    this.WaitInfoGrid.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    // The path (child 0 five times, then child 1) depends on the tab control's
                    // visual template; if its tree has another shape, GetChild or the cast throws.
                    ScrollContentPresenter presenter = (ScrollContentPresenter)((Visual)VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(this.GroupTab, 0), 0), 0), 0), 0), 1));
                    presenter.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Raised when a client comes online, before SomeClientOnlineCMDBtn's command runs.
        /// </summary>
        public event EventHandler ClientOnLine;
        private bool firstSomeClientOnlineEnable;
        private void SomeClientOnlineBtn_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine("firstSomeClientOnlineEnable Old Value " + e.OldValue + " new Value " + e.NewValue + " Value " + e.Property);
            if (((bool)e.OldValue) == true && ((bool)e.NewValue) == false && firstSomeClientOnlineEnable == false)
            {
                firstSomeClientOnlineEnable = true;
                return;
            }

            // Follows the same first-change rule; each later false-to-true change notifies
            // ClientOnLine subscribers first and then runs the command, skipping either one that
            // is null.
            if (((bool)e.OldValue) == false && ((bool)e.NewValue) == true && firstSomeClientOnlineEnable == true)
            {
                if (ClientOnLine != null)
                {
                    ClientOnLine.Invoke(this, new EventArgs());
                }
                if (SomeClientOnlineCMDBtn.Command != null)
                {
                    SomeClientOnlineCMDBtn.Command.Execute(null);
                }
            }
        }

        /// <summary>
        /// Opens the tutorial, or brings an already visible one to the front.
        /// </summary>
        private void AboutBtn_Click(object sender, RoutedEventArgs e)
        {
            this.ShowTutorialWindow();
        }
        private ProcessStartInfo psi;

        /// <summary>
        /// Starts a process from psi; any failure to start, including a null psi, is caught and the
        /// method just returns.
        /// </summary>
        private void ThreadProc()
        {
            try
            {
                Process.Start(psi);
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Hooked to Application.Exit in the constructor, so the view model is disposed when the
        /// application shuts down; a cast or Dispose exception is ignored so exit continues.
        /// </summary>
        void Current_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                MainPageViewModel vm = (MainPageViewModel)this.DataContext;
                if (vm != null)
                {
                    vm.Dispose();
                }
            }
            catch { }
        }

        private void ShowTutorialWindow()
        {
            try
            {
                // A tutorial window that was closed is no longer visible, so a new one is created
                // instead of reusing it; any exception while showing is ignored.
                if (TutorialWindow != null && TutorialWindow.IsVisible)
                {
                    TutorialWindow.Activate();
                }
                else
                {
                    TutorialWindow = new TutorialWindow();
                    TutorialWindow.Show();
                }
            }
            catch { }
        }
    }
}
