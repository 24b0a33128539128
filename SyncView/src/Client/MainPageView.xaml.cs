/*
 * Code-behind for the client's main page. It scales and translates its labels, opens folders or
 * programs on click, and turns IsEnabled and IsVisible changes of its controls into password,
 * sync-init, conflict, progress and error dialogs. While such a dialog is up,
 * UpdateUI_SyncPopupWndStatus keeps the Sync button disabled. A Sync click runs a chain: discover
 * a server when offline, check the sync path, wait on a polling background thread while metadata
 * is busy, then run the sync command. Discovery and the monitor thread are stopped on cancel,
 * timeout, unbinding or application exit.
 */
using MultiLanguage;
using Microsoft.Win32;
using SyncLauncherLibrary;
using SyncMetaData;
using SyncModel;
using SyncView.Tutorial;
using SyncViewModel;
using SyncViewModel.Client;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;


namespace SyncView.Client
{
    /// <summary>
    /// Interaction logic for MainPageView.xaml
    /// </summary>
    public partial class MainPageView : UserControl
    {
        /// <summary>
        /// Static, so every instance of this page shares one tutorial window; ShowTutorialWindow
        /// reuses it while it is visible.
        /// </summary>
        static TutorialWindow TutorialWindow;
        DispatcherTimer TutorialTimer;
        /// <summary>
        /// Non-null from the moment a password dialog is created until its disable change; the
        /// disconnect handler reads this to tell a lost connection from a password failure.
        /// </summary>
        private InputPasswordDialog passwordDialog;
        private SyncInitDialog syncInitDialog;
        #region 动态界面
        public MainPageView()
        {
            // The translated labels and font sizes below write to named XAML elements, so they
            // must run after InitializeComponent.
            this.InitializeComponent();
            MultiLanguageLab();
            Application.Current.Exit += new ExitEventHandler(Current_Exit);
            this.Loaded += new RoutedEventHandler(MainPageView_Loaded);
            RefreshUI();
            UserPreferenceSubscription.AttachWhileLoaded(this, SystemEvents_UserPreferenceChanged);

            // The initialized flag is set before the tutorial is shown, so the tutorial opens on
            // its own only on the first run; later it opens only from AboutBtn_Click.
            if (SettingHelper.GetInitializedValue() == false)
            {
                SettingHelper.SetInitializeValue(true);
                TutorialTimer = new System.Windows.Threading.DispatcherTimer();
                TutorialTimer.Tick += new EventHandler(TutorialTimer_Tick);
                // This TimeSpan constructor counts 100-nanosecond ticks, so 1000 ticks is 0.1 ms:
                // the tick fires as soon as the dispatcher gets to it, after construction has
                // finished.
                TutorialTimer.Interval = new TimeSpan(1000);
                TutorialTimer.Start();
            }
        }
        void TutorialTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped first so the tutorial is shown once and not on every interval.
            TutorialTimer.Stop();
            ShowTutorialWindow();
        }
        void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            try
            {
                // Dispatcher.Invoke runs the resize on this control's UI thread; any exception,
                // such as one raised during shutdown, is swallowed.
                this.Dispatcher.Invoke(() =>
                {
                    RefreshUI();
                });
            }
            catch
            { }
        }
        private double rateSizeW = 1;
        private void RefreshUI()
        {
            // Scale factor against a 1920-pixel-wide work area; for example, a 1280-wide work area
            // gives 0.667, so the page font becomes 13.3 and the folder labels 10.7.
            rateSizeW = SystemParameters.WorkArea.Width / 1920;
            this.SetValue(TextBlock.FontSizeProperty, 20 * rateSizeW);
            contactText.SetValue(TextBlock.FontSizeProperty, 16 * rateSizeW);
            calText.SetValue(TextBlock.FontSizeProperty, 16 * rateSizeW);
            favorText.SetValue(TextBlock.FontSizeProperty, 16 * rateSizeW);
            musicText.SetValue(TextBlock.FontSizeProperty, 16 * rateSizeW);
            photoText.SetValue(TextBlock.FontSizeProperty, 16 * rateSizeW);
            VideoText.SetValue(TextBlock.FontSizeProperty, 16 * rateSizeW);
            syncFolderText.SetValue(TextBlock.FontSizeProperty, 16 * rateSizeW);
        }
        void MainPageView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the view model already reports the server as removed when the page loads, the
                // unbind prompt is scheduled; any failure, including a DataContext of another
                // type, is ignored.
                MainPageViewModel mainPageVM = (MainPageViewModel)this.DataContext;
                if (mainPageVM != null)
                {
                    if (mainPageVM.ServerRemove == true)
                    {
                        viewmodel_OnReportServerRemoved();
                    }
                }
            }
            catch { }
        }
        private void MultiLanguageLab()
        {
            RemoveBindBtn.Content = DataProvider.GetTranslatedStr(DataProvider.QueryData.RemoveBindingAndExit);
            CalendarBtn.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Calendar);
            MusicBtn.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Music);
            PhotoBtn.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Picture);
            ContactBtn.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Contact);
            MyFavoriteBtn.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.MyFavorites);
            VideoBtn.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Video);
            SyncFileBtn.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Document);
            SyncTbk.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Sync);
            // For Chinese the whole control switches to a fixed font family, which its children
            // inherit unless they set their own.
            if (DataProvider.isChinesseLanguage)
            {
                FontFamily = new System.Windows.Media.FontFamily("Microsoft JhengHei");
            }
        }
        /// <summary>
        /// Opening the settings expander hides the info grid, tells the view model to switch to
        /// settings (true), saves and disables the Sync button, and refreshes the auto-start option
        /// shown in the settings view.
        /// </summary>
        private void Expander_Expanded(object sender, RoutedEventArgs e)
        {
            InfoGrid.Visibility = Visibility.Hidden;
            ChangeToSettingBtn.Command.Execute(true);
            UpdateUI_SettingPopupStatus(true);

            SettingView settingView = SettingExpander.Content as SettingView;
            if (settingView != null)
            {
                settingView.UpdateAutoStartup();
            }
        }
        private void Expander_Collapsed(object sender, RoutedEventArgs e)
        {
            InfoGrid.Visibility = Visibility.Visible;
            // Collapsing undoes the expand steps and restores the Sync button to the state saved
            // when the expander opened.
            ChangeToSettingBtn.Command.Execute(false);
            UpdateUI_SettingPopupStatus(false);
        }
        /// <summary>
        /// Walks up the visual tree to the first ancestor of the requested type, giving up after 30
        /// levels and returning null if none matched.
        /// </summary>
        private childItem FindVisualParent<childItem>(DependencyObject obj) where childItem : DependencyObject
        {
            for (int i = 0; i < 30; i++)
            {
                DependencyObject parentObject = VisualTreeHelper.GetParent(obj);
                if (parentObject != null && parentObject is childItem)
                {
                    return (childItem)parentObject;
                }
                obj = parentObject;
            }
            return null;
        }
        private void TextBlock_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            Console.WriteLine(e.Property);
        }
        private void TextBlock_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            Console.WriteLine(e.Property);
        }
        private bool firstOffLine;
        private void TextBlock_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine("Old Value " + e.OldValue + " new Value " + e.NewValue + " Value " + e.Property);
            // The first true-to-false change only arms this handler (firstOffLine) and is
            // otherwise ignored. Only later drops to disabled count as a disconnect. The same
            // arm-on-first-drop pattern is used by the other IsEnabledChanged handlers below.
            if ((bool)e.OldValue && !(bool)e.NewValue && !firstOffLine)
            {
                firstOffLine = true;
                return;
            }
            if ((bool)e.OldValue && !(bool)e.NewValue && firstOffLine)
            {
                // With no password dialog open this is a plain disconnect: Yes runs the reconnect
                // command, No closes the main window.
                if (passwordDialog == null)
                {
                    MessageBoxResult messageBoxResult = CustomerMessageBoxWindow.Show(Application.Current.MainWindow, DataProvider.GetTranslatedStr(DataProvider.QueryData.Disconnected), DataProvider.GetTranslatedStr(DataProvider.QueryData.Connection), MessageBoxButton.YesNo);
                    if (messageBoxResult == MessageBoxResult.Yes)
                    {
                        ReconnectBtn.Command.Execute(null);
                    }
                    if (messageBoxResult == MessageBoxResult.No)
                    {
                        Application.Current.MainWindow.Close();
                    }
                }
                else
                {
                    // A password dialog is open, so the disconnect is reported as a password error
                    // and the application closes once the box is confirmed.
                    passwordDialog.Close();
                    MessageBoxResult messageBoxResult = CustomerMessageBoxWindow.Show(Application.Current.MainWindow, DataProvider.GetTranslatedStr(DataProvider.QueryData.Disconnected), DataProvider.GetTranslatedStr(DataProvider.QueryData.PasswordError), MessageBoxButton.OK);
                    if (messageBoxResult == MessageBoxResult.OK)
                    {
                        Application.Current.MainWindow.Close();
                    }
                }
            }
        }
        private void RemoveBindBtn_Click(object sender, RoutedEventArgs e)
        {
            // Also called with null arguments from Button_IsEnabledChanged and
            // viewmodel_OnReportServerRemoved. Nothing happens if the command is missing or cannot
            // run.
            if (RemoveBindingCMDBtn.Command == null)
                return;
            if (RemoveBindingCMDBtn.Command.CanExecute(null))
            {
                // The confirmation offers only OK; after it the binding is removed and the main
                // window closed.
                MessageBoxResult messageBoxResult = CustomerMessageBoxWindow.Show(Application.Current.MainWindow, null, DataProvider.GetTranslatedStr(DataProvider.QueryData.RemoveMyPCConfirm), MessageBoxButton.OK);
                if (messageBoxResult == MessageBoxResult.OK)
                {
                    RemoveBindingCMDBtn.Command.Execute(null);
                    Application.Current.MainWindow.Close();
                }
            }
        }
        private bool firstEnabled;
        private void ShowServerConfFail_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine("ShowServerConfFail Old Value " + e.OldValue + " new Value " + e.NewValue + " firstEnabled " + firstEnabled);
            // As in the other handlers, the first drop to disabled only arms firstEnabled; after
            // that a rise to enabled reports a server configuration failure.
            if ((bool)e.OldValue && !(bool)e.NewValue && !firstEnabled)
            {
                firstEnabled = true;
                return;
            }
            if (!(bool)e.OldValue && (bool)e.NewValue && firstEnabled)
            {
                // Open password and sync-init dialogs are closed first, so only the error box is
                // left in front of the restored main window.
                if (passwordDialog != null)
                    passwordDialog.Close();
                if (syncInitDialog != null)
                    syncInitDialog.Close();
                Application.Current.MainWindow.WindowState = WindowState.Normal;
                MessageBoxResult messageBoxResult;
                if (ErrorMsg.Text != DataProvider.GetTranslatedStr(DataProvider.QueryData.PasswordError))
                {
                    messageBoxResult = CustomerMessageBoxSelfCloseWindow.Show(Application.Current.MainWindow, "Smart Sync", ErrorMsg.Text, MessageBoxButton.OK);
                }
                else
                {
                    messageBoxResult = CustomerMessageBoxSelfCloseWindow.Show(Application.Current.MainWindow, "Smart Sync", ErrorMsg.Text, MessageBoxButton.OK);
                }

                // After the self-closing box returns OK, the state-change command resets the sync
                // state to None.
                if (messageBoxResult == MessageBoxResult.OK)
                {
                    stateChangeBtn.Command.Execute(SyncState.None);
                }
            }
        }
        private bool firstPasswordEnable;
        private void ShowPassword_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine("ShowPassword Old Value " + e.OldValue + " new Value " + e.NewValue + " Value " + e.Property);
            // Pattern: the first drop arms the handler, a rise opens the password dialog, and a
            // later drop closes it.
            if ((bool)e.OldValue && !(bool)e.NewValue && !firstPasswordEnable)
            {
                firstPasswordEnable = true;
                return;
            }
            if (!(bool)e.OldValue && (bool)e.NewValue && firstPasswordEnable)
            {
                // A sync-init dialog is only hidden, not closed, so it keeps its state; it is
                // activated again after the password dialog is shown.
                if (passwordDialog != null)
                    passwordDialog.Close();
                if (syncInitDialog != null)
                    syncInitDialog.Hide();
                // Any earlier dialog was closed just above, so only one password dialog exists at
                // a time. passwordDialog stays non-null until the disable change, and
                // TextBlock_IsEnabledChanged uses that to choose its message.
                passwordDialog = new InputPasswordDialog();
                // The dialog shares this page's view model, so what it enters goes straight to the
                // same MainPageViewModel.
                passwordDialog.DataContext = this.DataContext;
                passwordDialog.Owner = Application.Current.MainWindow;
                // Marks Password as the current popup and disables the Sync button until this same
                // popup is released.
                UpdateUI_SyncPopupWndStatus(PopupWndState.Password, true);

                if (passwordDialog != null)
                {
                    passwordDialog.Show();
                    if (syncInitDialog != null)
                        syncInitDialog.Activate();
                    Application.Current.MainWindow.WindowState = WindowState.Normal;
                }
            }
            // On the disable change the dialog is closed and the field cleared, so the disconnect
            // handler stops treating drops as password errors.
            if ((bool)e.OldValue && !(bool)e.NewValue && firstPasswordEnable)
            {
                if (passwordDialog != null)
                {
                    passwordDialog.Close();
                    passwordDialog = null;
                }
                UpdateUI_SyncPopupWndStatus(PopupWndState.Password, false);
            }
        }
        private void SyncBtn_Click(object sender, RoutedEventArgs e)
        {
            // While offline, a click starts discovery and returns. Once the online border becomes
            // visible, Border_IsVisibleChanged calls this method again and it goes on to the
            // checks below.
            if (OnlineBd.Visibility != Visibility.Visible)
            {
                StartDiscovery();
                return;
            }
            if (PathValidBtn.Command == null)
            {
                return;
            }
            // If the sync path check cannot run, a message box shows the path validation text plus
            // a hint to check the sync path, and sync is not started.
            if (!PathValidBtn.Command.CanExecute(null))
            {
                CustomerMessageBoxWindow.Show(Application.Current.MainWindow, DataProvider.GetTranslatedStr(DataProvider.QueryData.ConfigUncompletedClient), PathValidMsgText.Text + DataProvider.GetTranslatedStr(DataProvider.QueryData.ClickCheckSyncPath), MessageBoxButton.OK);
                return;
            }
            // A busy metadata watcher defers the sync: CheckMetaDataUpdating starts a monitor
            // thread that runs the sync command once the watcher is idle.
            if (CheckMetaDataUpdating())
            {
                return;
            }
            SyncCMDBtn.Command.Execute(null);
        }
        private bool firstSyncInitEnable;
        private void ShowSyncInit_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine("ShowSyncInit Old Value " + e.OldValue + " new Value " + e.NewValue + " Value " + e.Property);
            // Pattern: the first drop arms the handler, a rise opens a fresh sync-init dialog, and
            // a later drop closes it.
            if ((bool)e.OldValue && !(bool)e.NewValue && !firstSyncInitEnable)
            {
                firstSyncInitEnable = true;
                return;
            }
            if (!(bool)e.OldValue && (bool)e.NewValue && firstSyncInitEnable)
            {
                if (syncInitDialog != null)
                    syncInitDialog.Close();
                syncInitDialog = new SyncInitDialog();
                syncInitDialog.Owner = Application.Current.MainWindow;
                syncInitDialog.DataContext = this.DataContext;
                UpdateUI_SyncPopupWndStatus(PopupWndState.SyncInit, true);
                // The dialog is created and the Sync button disabled either way, but it is shown
                // and hooked to cancel only when no password dialog is open.
                if (syncInitDialog != null && passwordDialog == null)
                {
                    syncInitDialog.OnCancel += new SyncInitDialog.dlg_OnCancel(syncInitDialog_OnCancel);
                    syncInitDialog.Show();
                    // A minimized owner is restored and then minimized again, so the main window
                    // ends in the state it had before the dialog was shown.
                    if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
                    {
                        Application.Current.MainWindow.WindowState = WindowState.Normal;
                        Application.Current.MainWindow.WindowState = WindowState.Minimized;
                    }
                }
            }
            if ((bool)e.OldValue && !(bool)e.NewValue && firstSyncInitEnable)
            {
                if (syncInitDialog != null)
                {
                    syncInitDialog.Close();
                    syncInitDialog = null;
                }

                UpdateUI_SyncPopupWndStatus(PopupWndState.SyncInit, false);
            }
        }
        private bool firstConflictEnable;
        private void ShowConflictTable_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine("ShowConflictTable Old Value " + e.OldValue + " new Value " + e.NewValue + " Value " + e.Property);
            if ((bool)e.OldValue && !(bool)e.NewValue && !firstConflictEnable)
            {
                firstConflictEnable = true;
                return;
            }
            // Unlike the other dialogs, an existing conflict dialog is not closed first; the field
            // is simply replaced with the new one.
            if (!(bool)e.OldValue && (bool)e.NewValue && firstConflictEnable)
            {
                conflictDialog = new ConflictTableDialog();
                conflictDialog.DataContext = this.DataContext;
                conflictDialog.Owner = Application.Current.MainWindow;

                UpdateUI_SyncPopupWndStatus(PopupWndState.ConflictTable, true);

                if (conflictDialog != null)
                {
                    conflictDialog.Show();
                    Application.Current.MainWindow.WindowState = WindowState.Normal;
                }
            }
            if ((bool)e.OldValue && !(bool)e.NewValue && firstConflictEnable)
            {
                if (conflictDialog != null)
                {
                    conflictDialog.Close();
                    conflictDialog = null;
                }

                UpdateUI_SyncPopupWndStatus(PopupWndState.ConflictTable, false);
            }
        }
        private ConflictTableDialog conflictDialog;
        private bool firstShowProgressDialog;
        private ProgressDialog progressDialog;
        private void ShowProgressDialog_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine("showProgressDialog Old Value " + e.OldValue + " new Value " + e.NewValue + " Value " + e.Property);
            if ((bool)e.OldValue && !(bool)e.NewValue && !firstShowProgressDialog)
            {
                firstShowProgressDialog = true;
                return;
            }
            // Any earlier progress dialog is closed, so a rise always shows a new one bound to the
            // page's view model.
            if (!(bool)e.OldValue && (bool)e.NewValue && firstShowProgressDialog)
            {
                if (progressDialog != null)
                    progressDialog.Close();
                progressDialog = new ProgressDialog();
                progressDialog.Owner = Application.Current.MainWindow;
                progressDialog.DataContext = this.DataContext;

                UpdateUI_SyncPopupWndStatus(PopupWndState.Progress, true);
                progressDialog.Show();
                if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
                {
                    Application.Current.MainWindow.WindowState = WindowState.Normal;
                    Application.Current.MainWindow.WindowState = WindowState.Minimized;
                }
            }
            // On the drop the dialog is closed but the field is kept; the next rise closes it
            // again before replacing it.
            if ((bool)e.OldValue && !(bool)e.NewValue && firstShowProgressDialog)
            {
                if (progressDialog != null)
                    progressDialog.Close();

                UpdateUI_SyncPopupWndStatus(PopupWndState.Progress, false);
            }
        }
        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Application.Current.MainWindow.Close();
        }
        /// <summary>
        /// Despite its name, this command minimizes the main window.
        /// </summary>
        private void Zoom_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// Only the change to visible matters. If discovery is running, the device is now online,
        /// so discovery is stopped and the Sync click is replayed.
        /// </summary>
        private void Border_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            bool visible = (bool)(e.NewValue);
            if (visible == false)
                return;
            if (IsDiscovery)
            {
                StopDiscovery();
                this.SyncBtn_Click(null, null);
            }
        }
        #endregion
        private void outlook_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Starts the program by name through the shell; if it cannot be found, the
                // exception is ignored.
                Process.Start("OUTLOOK");
            }
            catch
            { }
        }

        private void music_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The hidden text blocks hold folder paths; a folder opens in the shell only if it
            // exists, so an empty or stale path does nothing.
            if (System.IO.Directory.Exists(musicHiddenText.Text))
            {
                Process.Start(musicHiddenText.Text);
            }
        }

        private void photo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (System.IO.Directory.Exists(photoHiddenText.Text))
            {
                Process.Start(photoHiddenText.Text);
            }
        }

        private void favorite_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The current user's Favorites special folder, opened only if it exists.
            if (System.IO.Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Favorites)))
            {
                Process.Start(Environment.GetFolderPath(Environment.SpecialFolder.Favorites));
            }
        }

        private void video_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (System.IO.Directory.Exists(videoHiddenText.Text))
            {
                Process.Start(videoHiddenText.Text);
            }
        }
        private void syncfile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (System.IO.Directory.Exists(syncfileHiddenText.Text))
            {
                Process.Start(syncfileHiddenText.Text);
            }
        }

        private void AboutBtn_Click(object sender, RoutedEventArgs e)
        {
            ShowTutorialWindow();
        }
        private ProcessStartInfo psi;
        /// <summary>
        /// Starts whatever psi holds, so psi must be set before this runs; any start failure is
        /// ignored.
        /// </summary>
        private void ThreadProc()
        {
            try
            {
                Process.Start(psi);
            }
            catch (Exception)
            {
            }
        }

        private void Button_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A change from disabled to enabled of the bound button starts the same unbind flow as
            // clicking RemoveBindBtn.
            if (!(bool)e.OldValue && (bool)e.NewValue)
            {
                this.RemoveBindBtn_Click(sender, null);
            }
        }
        #region 服务器发现
        MainPageViewModel MainViewModel;
        /// <summary>
        /// Order matters: the flag is set before the command runs, so a timeout raised during the
        /// command is not ignored by the IsDiscovery check.
        /// </summary>
        private void StartDiscovery()
        {
            this.SyncBtn.IsEnabled = false;
            SetDiscovery(true);
            ExecuteDiscoveryServerCMD();
            ShowDiscoveryWindow();
        }
        /// <summary>
        /// Does nothing unless discovery is active, so the cancel, timeout and unbind paths can all
        /// call it and only the first one acts.
        /// </summary>
        public void StopDiscovery()
        {
            if (!IsDiscovery)
                return;
            this.SyncBtn.IsEnabled = true;
            SetDiscovery(false);
            ExecuteStopDiscoveryServerCMD();
            CloseDiscoveryWindow();
        }
        DiscoveryDialog DiscoveryDialogWnd;
        private void ShowDiscoveryWindow()
        {
            DiscoveryDialogWnd = new DiscoveryDialog();
            // The cancel handler is removed again in CloseDiscoveryWindow, before the window is
            // closed.
            DiscoveryDialogWnd.OnCancelDiscovery += new DiscoveryDialog.dlg_onCancelDiscovery(DiscoveryDialogWnd_OnCancelDiscovery);
            DiscoveryDialogWnd.Owner = Application.Current.MainWindow;
            DiscoveryDialogWnd.Show();
        }
        private void CloseDiscoveryWindow()
        {
            try
            {
                if (DiscoveryDialogWnd != null)
                {
                    DiscoveryDialogWnd.OnCancelDiscovery -= new DiscoveryDialog.dlg_onCancelDiscovery(DiscoveryDialogWnd_OnCancelDiscovery);
                    DiscoveryDialogWnd.Close();
                }
            }
            catch
            { }
        }

        private void ExecuteDiscoveryServerCMD()
        {
            MainPageViewModel mainVM = (MainPageViewModel)DataContext;
            if (mainVM != null)
            {
                // The handlers are attached here and detached in ExecuteStopDiscoveryServerCMD. A
                // new delegate over the same target and method compares equal, so the -= there
                // removes these.
                mainVM.OnDiscoveryServerTimeout += new MainPageViewModel.dlg_DiscoveryServerTimeOut(viewmodel_OnDiscoveryServerTimeout);
                mainVM.OnRemoveBindServer += new MainPageViewModel.dlg_RemoveBindServer(viewmodel_OnRemoveBindServer);
                mainVM.DiscoveryServerCMD.Execute(null);
            }
        }
        private void ExecuteStopDiscoveryServerCMD()
        {
            MainPageViewModel mainVM = (MainPageViewModel)(this.DataContext);
            if (mainVM != null)
            {
                mainVM.OnDiscoveryServerTimeout -= new MainPageViewModel.dlg_DiscoveryServerTimeOut(viewmodel_OnDiscoveryServerTimeout);
                mainVM.OnRemoveBindServer -= new MainPageViewModel.dlg_RemoveBindServer(viewmodel_OnRemoveBindServer);
                mainVM.StopDiscoveryServerCMD.Execute(null);
            }
        }
        private object LockDiscovery = new object();
        /// <summary>
        /// The lock covers only the write; the equality check before it and the reads elsewhere are
        /// not locked.
        /// </summary>
        private void SetDiscovery(bool bDiscovery)
        {
            if (IsDiscovery == bDiscovery)
                return;
            lock (LockDiscovery)
            {
                IsDiscovery = bDiscovery;
            }
        }
        private bool IsDiscovery;
        /// <summary>
        /// May arrive off the UI thread, so the work is marshalled. StopDiscovery runs first so the
        /// discovery dialog is closed before the timeout message is shown.
        /// </summary>
        private void viewmodel_OnDiscoveryServerTimeout()
        {
            if (!IsDiscovery)
                return;
            this.Dispatcher.Invoke(new Action(() =>
            {
                StopDiscovery();
                CustomerMessageBoxWindow.Show(Application.Current.MainWindow, 
                    "Smart Sync", 
                    DataProvider.GetTranslatedStr(DataProvider.QueryData.DiscoveryTimeout), 
                    MessageBoxButton.OK);
            })
            );
        }
        private void DiscoveryDialogWnd_OnCancelDiscovery()
        {
            StopDiscovery();
        }
        /// <summary>
        /// Ends discovery on the UI thread when the view model reports that the bound server was
        /// removed.
        /// </summary>
        public void viewmodel_OnRemoveBindServer()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                StopDiscovery();
            })
            );
        }
        void viewmodel_OnReportServerRemoved()
        {
            // Waits one second on a pool thread and then runs the unbind prompt on the UI thread,
            // so the loaded page is not blocked.
            Task task = new Task(() =>
                {
                    Thread.Sleep(1000);
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.RemoveBindBtn_Click(null, null);
                    })
                        );
                });
            task.Start();
        }
        #endregion
        #region 是否显示提示框
        /// <summary>
        /// Sync button state saved when the settings expander opens and restored when it closes.
        /// </summary>
        private bool IsLastSyncButtonEnabled;
        #endregion
        #region MetaData更新反馈
        private bool CheckMetaDataUpdating()
        {
            // Stores the view model in MainViewModel, which the monitor thread and
            // syncInitDialog_OnCancel read later.
            MainViewModel = (MainPageViewModel)this.DataContext;
            if (MainViewModel != null)
            {
                try
                {
                    SyMetaData metaData;
                    MainViewModel.GetMetaData(out metaData);
                    // A busy watcher returns true so SyncBtn_Click stops. The view model is told
                    // to wait, and the monitor thread runs the sync later. An exception counts as
                    // not busy, so the sync goes ahead at once.
                    if (metaData != null && metaData.IsWatcherBusy())
                    {
                        MainViewModel.WaitForUpdating();

                        StartMonitorThread();


                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        private bool IsMetaDataUpdating()
        {
            if (MainViewModel != null)
            {
                SyMetaData metaData;

                MainViewModel.GetMetaData(out metaData);
                if (metaData != null && metaData.IsWatcherBusy())
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Polls every 5 seconds while the watcher is busy. Once it is idle, it clears the updating
        /// flag on the UI thread, runs the sync command once and exits. An abort or any other
        /// exception ends the loop silently.
        /// </summary>
        private void Run()
        {
            try
            {
                while (IsTrdRunning)
                {
                    if (IsMetaDataUpdating())
                    {
                        Thread.Sleep(5000);
                        continue;
                    }
                    else
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                            {
                                if (MainViewModel != null)
                                {
                                    MainViewModel.IsUpdatingMetaData = false;
                                }
                                SyncCMDBtn.Command.Execute(null);
                            })
                        );
                        break;
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch
            { }
        }
        /// <summary>
        /// Loop condition for Run. Cleared by CloseMonitorThread, so a loop that is between polls
        /// ends at its next check.
        /// </summary>
        bool IsTrdRunning = true;
        private Thread TrdUpdatingMonitor;
        private void StartMonitorThread()
        {
            // Any earlier monitor is stopped first, so only one deferred sync can be pending at a
            // time.
            CloseMonitorThread();
            IsTrdRunning = true;
            TrdUpdatingMonitor = new System.Threading.Thread(Run);
            // A background thread does not keep the process alive at exit.
            TrdUpdatingMonitor.IsBackground = true;
            TrdUpdatingMonitor.Start();
        }
        private void CloseMonitorThread()
        {
            // The flag stops the loop at its next check; Abort also interrupts the thread during
            // its 5-second sleep. The field is cleared only when the thread was still alive.
            IsTrdRunning = false;
            if (TrdUpdatingMonitor != null)
            {
                if (TrdUpdatingMonitor.IsAlive)
                {
                    try
                    {
                        TrdUpdatingMonitor.Abort();
                    }
                    catch (Exception)
                    {

                    }
                    finally
                    {
                        TrdUpdatingMonitor = null;
                    }
                }
            }
        }
        /// <summary>
        /// Cancelling the sync-init dialog drops the pending deferred sync: the updating flag is
        /// cleared and the monitor thread stopped, so the sync command never runs.
        /// </summary>
        void syncInitDialog_OnCancel()
        {
            if (MainViewModel != null)
            {
                MainViewModel.IsUpdatingMetaData = false;
            }
            CloseMonitorThread();
        }
        #endregion

        #region UI状态控制
        private void UpdateUI_SettingPopupStatus(bool isPopupWindow)
        {
            if (isPopupWindow)
            {
                // Example: if Sync was enabled when settings opened, it is disabled now and
                // enabled again when they close; if it was already disabled, it stays disabled.
                IsLastSyncButtonEnabled = SyncBtn.IsEnabled;
                SyncBtn.IsEnabled = false;
            }
            else
            {
                SyncBtn.IsEnabled = IsLastSyncButtonEnabled;
            }
        }
        private void UpdateUI_SyncPopupWndStatus(PopupWndState popupWndState, bool isPopupWindow)
        {
            // Only the popup recorded last can re-enable Sync. Example: SyncInit opens, then
            // Password opens and becomes current. SyncInit closing leaves Sync disabled, and
            // Password closing enables it.
            if (isPopupWindow)
            {
                CurPopupWndState = popupWndState;
                SyncBtn.IsEnabled = false;
            }
            else
            {
                if (CurPopupWndState == popupWndState)
                {
                    CurPopupWndState = PopupWndState.None;
                    SyncBtn.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// The popup that most recently disabled the Sync button, or None when no popup holds it.
        /// </summary>
        private PopupWndState CurPopupWndState = PopupWndState.None;
        private enum PopupWndState
        {
            None = 0,
            SyncInit,
            Password,
            Progress,
            ConflictTable
        }
        #endregion

        #region 对话框关闭时触发事件
        /// <summary>
        /// On application exit the view model is disposed (errors ignored) and any deferred-sync
        /// monitor thread is stopped.
        /// </summary>
        private void Current_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                MainPageViewModel mainVM = (MainPageViewModel)DataContext;
                if (mainVM != null)
                {
                    mainVM.Dispose();
                }
            }
            catch
            { }
            CloseMonitorThread();
        }
        #endregion

        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                // OverrideCursor applies to the whole application, so the hand is set only when
                // this control is not showing the wait cursor; leaving sets the arrow back in the
                // same case.
                if (this.Cursor != System.Windows.Input.Cursors.Wait)
                    System.Windows.Input.Mouse.OverrideCursor = Cursors.Hand;
            }
            catch { }
        }

        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                if (this.Cursor != System.Windows.Input.Cursors.Wait)
                    System.Windows.Input.Mouse.OverrideCursor = Cursors.Arrow;
            }
            catch { }
        }
        private void ShowTutorialWindow()
        {
            try
            {
                // A hidden or closed tutorial window counts as gone and is replaced with a new
                // one; a visible one is only brought to the front.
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
            catch
            { }
        }
    }
}
