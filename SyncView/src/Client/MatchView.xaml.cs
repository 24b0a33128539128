/*
 * Code-behind for a WPF pairing screen that shows translated labels, scales its sizes to the
 * screen width and reacts to a few XAML events. The constructor fills each label's text and font
 * family, then computes a width ratio and applies fixed base sizes multiplied by it. That sizing
 * is rerun whenever a user preference change is reported. When the connecting grid becomes
 * visible, a rotation storyboard spins waitGrid, and it is removed when the grid hides. The
 * completion click runs two bound commands in order and can then turn on client autostart.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SyncLauncherLibrary.Helper;
using SyncModel;

namespace SyncView.Client
{
    /// <summary>
    /// MatchView.xaml 的交互逻辑
    /// </summary>
    public partial class MatchView : UserControl
    {
        /// <summary>
        /// Holds the rotation storyboard from StartAnimation until StopAnimation removes it from
        /// waitGrid and clears the field.
        /// </summary>
        private Storyboard imageRotateStoryboard;
        /// <summary>
        /// Stays null until AutoStartupTbk_Loaded stores the TextBlock, so RefreshUI can resize it
        /// only after it has loaded.
        /// </summary>
        private TextBlock TxAutoStartup;

        /// <summary>
        /// Scale factor shared by RefreshUI and AutoStartupTbk_Loaded; every size below is a base
        /// size for a 1920-pixel-wide work area multiplied by it.
        /// </summary>
        double rateSizeW = 1.0;

        /// <summary>
        /// InitializeComponent must run first because both helper calls touch named XAML elements;
        /// RefreshUI runs here so the sizes are set before the first layout.
        /// </summary>
        public MatchView()
        {
            InitializeComponent();
            MultiLanguageLab();
            RefreshUI();
            // Registers the preference handler through UserPreferenceSubscription, so display
            // changes rerun the sizing.
            UserPreferenceSubscription.AttachWhileLoaded(this, SystemEvents_UserPreferenceChanged);
        }
        /// <summary>
        /// Dispatcher.Invoke runs RefreshUI on the control's own thread, because the event may be
        /// raised on another thread; any exception, such as a dispatcher that has shut down, is
        /// swallowed and the old sizes stay.
        /// </summary>
        private void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    RefreshUI();
                });
            }
            catch
            { }
        }

        private void RefreshUI()
        {
            // Example: a work area 1280 wide gives 1280 / 1920 ≈ 0.667, so a 30 title becomes 20
            // and the 302-wide buttons about 201.
            rateSizeW = SystemParameters.WorkArea.Width / 1920.0;
            // Sets the inherited TextBlock font size on the whole control, so descendants without
            // their own size get 20 × ratio.
            this.SetValue(TextBlock.FontSizeProperty, 20.0 * rateSizeW);

            // Title and status texts use 30 × ratio, the PIN code 60 × ratio and the
            // match-completed text 40 × ratio.
            MatchSettingTitle.SetValue(TextBlock.FontSizeProperty, 30.0 * rateSizeW);
            MatchSettingTitle1.SetValue(TextBlock.FontSizeProperty, 30.0 * rateSizeW);
            MatchSettingTitle2.SetValue(TextBlock.FontSizeProperty, 30.0 * rateSizeW);
            MatchSettingTitle3.SetValue(TextBlock.FontSizeProperty, 30.0 * rateSizeW);
            MatchSettingTitle4.SetValue(TextBlock.FontSizeProperty, 30.0 * rateSizeW);
            MatchSettingTitle5.SetValue(TextBlock.FontSizeProperty, 30.0 * rateSizeW);
            serverBusyGrid.SetValue(TextBlock.FontSizeProperty, 30.0 * rateSizeW);
            pinCodeText.SetValue(TextBlock.FontSizeProperty, 60.0 * rateSizeW);
            matchCompleted.SetValue(TextBlock.FontSizeProperty, 40.0 * rateSizeW);


            // waitGrid is the element spun by StartAnimation, so it is kept square.
            waitGrid.Width = 80.0 * rateSizeW;
            waitGrid.Height = 80.0 * rateSizeW;
            intialBtn.Width = 302.0 * rateSizeW;
            matchBtn.Width = 302.0 * rateSizeW;
            matchBtn.Height = 60.0 * rateSizeW;
            busyRetryBtn.Width = 320.0 * rateSizeW;
            busyCancelBtn.Width = 320.0 * rateSizeW;
            showGroupBtn.Width = 302.0 * rateSizeW;
            miniLine.Width = 730 * rateSizeW;
            cccBtn.Width = 120 * rateSizeW;
            cccBtn.Height = 50 * rateSizeW;
            InputPasswordTbk.FontSize = 30.0 * rateSizeW;

            // Shrinks the four menu buttons, or cccBtn, for the listed languages. The comparison
            // is exact and ordinal, so a code such as "fr-FR" matches no branch, and any unlisted
            // language keeps the sizes from the XAML.
            if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("fr", StringComparison.Ordinal) || MultiLanguage.DataProvider.CurrentLanguageStr.Equals("es", StringComparison.Ordinal) || MultiLanguage.DataProvider.CurrentLanguageStr.Equals("it", StringComparison.Ordinal))
            {
                this.InitializeBtn.FontSize = 14.0 * rateSizeW;
                this.PinCodeBtn.FontSize = 14.0 * rateSizeW;
                this.GroupInfoBtn.FontSize = 14.0 * rateSizeW;
                this.FolderPathBtn.FontSize = 14.0 * rateSizeW;

            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("ru", StringComparison.Ordinal) || MultiLanguage.DataProvider.CurrentLanguageStr.Equals("tr", StringComparison.Ordinal)
                || MultiLanguage.DataProvider.CurrentLanguageStr.Equals("cs", StringComparison.Ordinal) || MultiLanguage.DataProvider.CurrentLanguageStr.Equals("pl", StringComparison.Ordinal))
            {
                this.InitializeBtn.FontSize = 16.0 * rateSizeW;
                this.PinCodeBtn.FontSize = 16.0 * rateSizeW;
                this.GroupInfoBtn.FontSize = 16.0 * rateSizeW;
                this.FolderPathBtn.FontSize = 16.0 * rateSizeW;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("hu", StringComparison.Ordinal))
            {
                // For Hungarian only cccBtn is shrunk; the four menu buttons keep their XAML
                // sizes.
                cccBtn.FontSize = 14.0 * rateSizeW;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("de", StringComparison.Ordinal))
            {
                // German is the only branch that sets both the four menu buttons and cccBtn, all
                // to 16 × ratio.
                this.InitializeBtn.FontSize = 16.0 * rateSizeW;
                this.PinCodeBtn.FontSize = 16.0 * rateSizeW;
                this.GroupInfoBtn.FontSize = 16.0 * rateSizeW;
                this.FolderPathBtn.FontSize = 16.0 * rateSizeW;
                this.cccBtn.FontSize = 16.0 * rateSizeW;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("pt-BR", StringComparison.Ordinal))
            {
                this.InitializeBtn.FontSize = 14.0 * rateSizeW;
                this.PinCodeBtn.FontSize = 14.0 * rateSizeW;
                this.GroupInfoBtn.FontSize = 14.0 * rateSizeW;
                this.FolderPathBtn.FontSize = 14.0 * rateSizeW;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("nl", StringComparison.Ordinal))
            {
                cccBtn.FontSize = 17.0 * rateSizeW;
            }

            // On the call from the constructor the checkbox label has not loaded yet, so it is
            // skipped here and sized in AutoStartupTbk_Loaded.
            if (TxAutoStartup != null)
            {
                TxAutoStartup.FontSize = 20.0 * rateSizeW;
            }
        }
       
        /// <summary>
        /// Runs only from the constructor, so the texts and font families are fixed when the
        /// control is built and a later preference change does not reload them.
        /// </summary>
        private void MultiLanguageLab()
        {
            ServerSetting.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ServerSetting);
            InitializeBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Initialize);
            PinCodeBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.PinCode);
            GroupInfoBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.GounpInfo);
            FolderPathBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.SyncFolderPath);
            SelectServerTbk.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.NotFoundFileAndSelectServer);
            ServerBusyTbk.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ServerBusy);
            PressTbk.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Press);
            Confirm.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Confirm);
            NetTbk.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.NetConnected);
            ServerOnTbk.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ServerOn);
            ConfirmNet.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ConfirmServerStatus);
            busyRetryBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Retry);
            ConnectTbk.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Connecting);
            InputPasswordTbk.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.InputPinCodeClient);
            intialBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Match);
            busyCancelBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Cancle);
            matchCompleted.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.MatchCompleted);
            NotifyTbk.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ConfirmInfo);
            GroupNameTbk.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.GounpName);
            DeviceNameTbk.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.DeviceName);
            matchBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Completed);

            // Chinese languages get Microsoft JhengHei and all other languages get Arial, set on
            // the control itself and on each listed element; elements left out of the list, such
            // as busyRetryBtn and cccBtn, get no explicit family from this method.
            if (MultiLanguage.DataProvider.isChinesseLanguage)
            {
                this.FontFamily = new FontFamily("Microsoft JhengHei");
                ServerSetting.FontFamily = new FontFamily("Microsoft JhengHei");
                InitializeBtn.FontFamily = new FontFamily("Microsoft JhengHei");
                PinCodeBtn.FontFamily = new FontFamily("Microsoft JhengHei");
                GroupInfoBtn.FontFamily = new FontFamily("Microsoft JhengHei");
                FolderPathBtn.FontFamily = new FontFamily("Microsoft JhengHei");
                SelectServerTbk.FontFamily = new FontFamily("Microsoft JhengHei");
                ServerBusyTbk.FontFamily = new FontFamily("Microsoft JhengHei");
                PressTbk.FontFamily = new FontFamily("Microsoft JhengHei");
                NetTbk.FontFamily = new FontFamily("Microsoft JhengHei");
                ServerOnTbk.FontFamily = new FontFamily("Microsoft JhengHei");
                ConfirmNet.FontFamily = new FontFamily("Microsoft JhengHei");
                ConnectTbk.FontFamily = new FontFamily("Microsoft JhengHei");
                InputPasswordTbk.FontFamily = new FontFamily("Microsoft JhengHei");
                intialBtn.FontFamily = new FontFamily("Microsoft JhengHei");
                busyCancelBtn.FontFamily = new FontFamily("Microsoft JhengHei");
                matchCompleted.FontFamily = new FontFamily("Microsoft JhengHei");
                NotifyTbk.FontFamily = new FontFamily("Microsoft JhengHei");
                GroupNameTbk.FontFamily = new FontFamily("Microsoft JhengHei");
                DeviceNameTbk.FontFamily = new FontFamily("Microsoft JhengHei");
                matchBtn.FontFamily = new FontFamily("Microsoft JhengHei");
            }
            else
            {
                this.FontFamily = new FontFamily("Arial");
                ServerSetting.FontFamily = new FontFamily("Arial");
                InitializeBtn.FontFamily = new FontFamily("Arial");
                PinCodeBtn.FontFamily = new FontFamily("Arial");
                GroupInfoBtn.FontFamily = new FontFamily("Arial");
                FolderPathBtn.FontFamily = new FontFamily("Arial");
                SelectServerTbk.FontFamily = new FontFamily("Arial");
                ServerBusyTbk.FontFamily = new FontFamily("Arial");
                PressTbk.FontFamily = new FontFamily("Arial");
                NetTbk.FontFamily = new FontFamily("Arial");
                ServerOnTbk.FontFamily = new FontFamily("Arial");
                ConfirmNet.FontFamily = new FontFamily("Arial");
                ConnectTbk.FontFamily = new FontFamily("Arial");
                InputPasswordTbk.FontFamily = new FontFamily("Arial");
                intialBtn.FontFamily = new FontFamily("Arial");
                busyCancelBtn.FontFamily = new FontFamily("Arial");
                matchCompleted.FontFamily = new FontFamily("Arial");
                NotifyTbk.FontFamily = new FontFamily("Arial");
                GroupNameTbk.FontFamily = new FontFamily("Arial");
                DeviceNameTbk.FontFamily = new FontFamily("Arial");
                matchBtn.FontFamily = new FontFamily("Arial");
            }
        }
        /// <summary>
        /// Ties the spinner to the connecting grid, so the animation runs only while that grid is
        /// on screen.
        /// </summary>
        private void ConnectingView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var connectingView = sender as Grid;
            if (connectingView.IsVisible)
            {
                StartAnimation();
            }
            else
            {
                StopAnimation();
            }
        }

        private void StartAnimation()
        {
            // A new storyboard is built on each start, because StopAnimation drops the previous
            // one.
            imageRotateStoryboard = new Storyboard();

            // One turn from 0 to 360 degrees every 2 seconds, which is 180 degrees per second,
            // repeated forever.
            DoubleAnimation oneMoveAnimation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(2.0)));
            // The path needs waitGrid's RenderTransform to be a TransformGroup whose first child
            // is a RotateTransform, or the storyboard cannot resolve its target.
            Storyboard.SetTargetProperty(oneMoveAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(RotateTransform.Angle)"));
            imageRotateStoryboard.RepeatBehavior = RepeatBehavior.Forever;
            imageRotateStoryboard.Children.Add(oneMoveAnimation);
            // SnapshotAndReplace takes over any animation already on the angle, and the final true
            // makes the storyboard controllable, which Remove in StopAnimation needs.
            waitGrid.BeginStoryboard(imageRotateStoryboard, HandoffBehavior.SnapshotAndReplace, true);
        }
        private void StopAnimation()
        {
            // Remove stops the storyboard on waitGrid and the angle returns to its base value; the
            // field is then cleared so the next start builds a fresh one.
            imageRotateStoryboard.Remove(waitGrid);
            imageRotateStoryboard = null;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Closes the application's main window rather than only this control.
            System.Windows.Application.Current.MainWindow.Close();
        }

        private Button _curBtn;
        /// <summary>
        /// Setting a button disables it and re-enables the one set before; assigning the same
        /// button again changes nothing, and null just re-enables the previous button.
        /// </summary>
        private Button curBtn
        {
            get { return _curBtn; }
            set
            {
                if (_curBtn != value)
                {
                    if (_curBtn != null)
                        _curBtn.IsEnabled = true;
                    _curBtn = value;
                    if (_curBtn != null)
                        _curBtn.IsEnabled = false;
                }
            }
        }

        private Grid _curView;
        /// <summary>
        /// Setting a grid makes it visible and collapses the one set before, so at most one grid is
        /// shown through this property; the same value again is ignored.
        /// </summary>
        private Grid curView
        {
            get { return _curView; }
            set
            {
                if (_curView != value)
                {
                    if (_curView != null)
                        _curView.Visibility = Visibility.Collapsed;
                    _curView = value;
                    if (_curView != null)
                        _curView.Visibility = Visibility.Visible;
                }
            }
        }

        private void stateChangeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Both commands come from the bound data context through hidden buttons. CompleteCMD
            // runs before stateChangeCMD, which gets SyncState.Idle as its parameter.
            completBtn.Command.Execute(null);

            // Passes the parameter declared in XAML for the hidden button.
            stateChangeBtn.Command.Execute(stateChangeBtn.CommandParameter);

            // Enable autostart when the user checked the box.
            if (cbAutoStartup.IsChecked == true)
            {
                // Autostart is only turned on here, never off when the box is unchecked, and it is
                // reached only if both commands return without throwing.
                AutoStartupHelper.EnableClientAutoStartup();
            }
        }

        #region 13.0.0.6 UI
        // Auto startup checkbox (next to Match button)
        // ------------------------------------------------------------
        private void cbAutoStartup_Loaded(object sender, RoutedEventArgs e)
        {
            // Applies the same font choice as MultiLanguageLab when the checkbox loads; only the
            // Chinese case is bold, and both cases use white text.
            var cb = sender as CheckBox;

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
        }
        private void AutoStartupTbk_Loaded(object sender, RoutedEventArgs e)
        {
            // Keeps the TextBlock so later RefreshUI calls can resize it; the ratio was already
            // set by the constructor's RefreshUI, so the first size matches the rest of the view.
            TxAutoStartup = sender as TextBlock;
            TxAutoStartup.Text = MultiLanguage.DataProvider
                .GetTranslatedStr(MultiLanguage.DataProvider.QueryData.AutoStartup);
            TxAutoStartup.FontSize = 20 * rateSizeW;
        }
        #endregion
    }
}
