/*
 * Code-behind for a server-side pairing wizard: the user types a PIN, names a group and device,
 * then picks a sync step and an optional password before completing. Two properties, curBtn and
 * curView, hold the single active step: the button for the current step is disabled and only its
 * panel is visible. Data leaves the view only through the commands bound to SendGroupInfCMDBtn and
 * CompleteCMDBtn, passed as object arrays or null. Font sizes are scaled by rateSizeW, which is
 * recomputed from the work-area width whenever a user-preference change is raised.
 */
using MultiLanguage;
using SyncModel;
using System;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SyncView.Server
{
    /// <summary>
    /// MatchView.xaml 的互動邏輯
    /// </summary>
    public partial class MatchView : UserControl
    {
        private Button _curBtn;
        private Grid _curView;

        /// <summary>
        /// Setting a new button re-enables the previous one and disables the new one, so the
        /// disabled button marks the active step; assigning the same button again changes nothing,
        /// and null only re-enables the old one.
        /// </summary>
        private Button curBtn
        {
            get { return _curBtn; }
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

        /// <summary>
        /// Works like curBtn but for panels: the old panel is collapsed and the new one made
        /// visible, so at most one step panel shows at a time.
        /// </summary>
        private Grid curView
        {
            get { return _curView; }
            set
            {
                if (_curView != value)
                {
                    if (_curView != null)
                    {
                        _curView.Visibility = Visibility.Collapsed;
                    }

                    _curView = value;

                    if (_curView != null)
                    {
                        _curView.Visibility = Visibility.Visible;
                    }
                }
            }
        }
                 
        /// <summary>
        /// Ratio of the current work-area width to 1920 that every font size in ResizeFont is
        /// multiplied by; 1 until RefreshUI runs.
        /// </summary>
        double rateSizeW = 1;
        public MatchView()
        {
            InitializeComponent();
            
            // Texts are filled in before RefreshUI, and ResizeFont picks its sizes from the same
            // current language string.
            MultiLanguageLab();

            this.RefreshUI();
            UserPreferenceSubscription.AttachWhileLoaded(this, SystemEvents_UserPreferenceChanged);


            // Starts the wizard on step 1 by routing through the properties so the button and
            // panel states are applied together.
            curBtn = step1Btn;
            curView = settingSyncDevice;
        }

        /// <summary>
        /// The preference event may arrive off the UI thread, so RefreshUI is marshalled through
        /// the Dispatcher; any exception from that call is swallowed and the old sizes remain.
        /// </summary>
        private void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() => {
                    RefreshUI();
                }));
            }
            catch
            {
            }
        }

        private void RefreshUI()
        {
            // A 1536-pixel-wide work area gives 1536 / 1920 = 0.8, so a base size of 30 becomes
            // 24.
            rateSizeW = SystemParameters.WorkArea.Width / 1920.0;
            this.ResizeFont();
        }

        /// <summary>
        /// 覆蓋所有字體大小
        /// </summary>
        private void ResizeFont()
        {
            // Setting the inheritable TextBlock.FontSizeProperty on a container sizes every
            // descendant text element that does not set its own size.
            this.InputPinCodeView.SetValue(TextBlock.FontSizeProperty, 20 * rateSizeW);
            this.InputPinCodeTitle.FontSize = 30 * rateSizeW;

            this.InputGroupView.SetValue(TextBlock.FontSizeProperty, 20 * rateSizeW);
            this.GroupTitle.FontSize = 30 * rateSizeW;
            this.MatchSettingView.SetValue(TextBlock.FontSizeProperty, 20 * rateSizeW);
            this.MatchSettingTitle.SetValue(TextBlock.FontSizeProperty, 30 * rateSizeW);
            this.MatchCompleteViewTitle.SetValue(TextBlock.FontSizeProperty, 30 * rateSizeW);
            this.MatchCompleteView.SetValue(TextBlock.FontSizeProperty, 20 * rateSizeW);

            this.PinCodeInput.SetValue(TextBlock.FontSizeProperty, 60 * rateSizeW);

            // The per-language branches run after the base sizes, so they override them; for
            // example GroupTitle is first set to 30 and then to 28 in Spanish, giving 22.4 at a
            // rate of 0.8. Controls a branch does not list keep the base size or the size from
            // their markup.
            if(DataProvider.CurrentLanguageStr.Equals("es"))
            {
                this.step1Btn.FontSize = 16 * rateSizeW;
                this.step2Btn.FontSize = 16 * rateSizeW;
                this.GroupTitle.FontSize = 28 * rateSizeW;
                this.GroupNameTb.FontSize = 15 * rateSizeW;
                this.DeviceNameTb.FontSize = 15 * rateSizeW;
                this.psInfo.FontSize= 16 * rateSizeW;
                this.psTitle.FontSize = 16 * rateSizeW;
                this.ps2Title.FontSize = 16 * rateSizeW;
            }
            else if(DataProvider.CurrentLanguageStr.Equals("fr"))
            {
                this.step1Btn.FontSize = 14 * rateSizeW;
                this.step2Btn.FontSize = 14 * rateSizeW;
                this.GroupTitle.FontSize = 24 * rateSizeW;
                this.GroupNameTb.FontSize = 18 * rateSizeW;
                this.DeviceNameTb.FontSize = 18 * rateSizeW;
                this.psInfo.FontSize = 16 * rateSizeW;
                this.psTitle.FontSize = 14 * rateSizeW;
                this.ps2Title.FontSize = 14 * rateSizeW;
            }
            else if (DataProvider.CurrentLanguageStr.Equals("de"))
            {
                this.step1Btn.FontSize = 13 * rateSizeW;
                this.step2Btn.FontSize = 13 * rateSizeW;
                this.GroupTitle.FontSize = 21 * rateSizeW;
                this.psTitle.FontSize = 14 * rateSizeW;
                this.ps2Title.FontSize = 14 * rateSizeW;
            }
            else if (DataProvider.CurrentLanguageStr.Equals("pt-BR"))
            {
                this.step1Btn.FontSize = 17 * rateSizeW;
                this.step2Btn.FontSize = 17 * rateSizeW;
                this.GroupTitle.FontSize = 26 * rateSizeW;
                this.GroupNameTb.FontSize = 17 * rateSizeW;
                this.DeviceNameTb.FontSize = 17 * rateSizeW;
                this.psTitle.FontSize = 16 * rateSizeW;
                this.ps2Title.FontSize = 16 * rateSizeW;
            }
            else if (DataProvider.CurrentLanguageStr.Equals("it"))
            {
                this.step1Btn.FontSize = 16 * rateSizeW;
                this.step2Btn.FontSize = 16 * rateSizeW;
                this.GroupTitle.FontSize = 26 * rateSizeW;
                this.GroupNameTb.FontSize = 17 * rateSizeW;
                this.DeviceNameTb.FontSize = 17 * rateSizeW;
                this.psTitle.FontSize = 16 * rateSizeW;
                this.ps2Title.FontSize = 16 * rateSizeW;
            }
            else if (DataProvider.CurrentLanguageStr.Equals("nl"))
            {
                this.step1Btn.FontSize = 15 * rateSizeW;
                this.step2Btn.FontSize = 15 * rateSizeW;
                this.psInfo.FontSize = 16 * rateSizeW;
                this.psTitle.FontSize = 15 * rateSizeW;
                this.ps2Title.FontSize = 15 * rateSizeW;
            }
            else if (DataProvider.CurrentLanguageStr.Equals("cs"))
            {
                this.psTitle.FontSize = 16 * rateSizeW;
                this.ps2Title.FontSize = 16 * rateSizeW;
            }
            else if (DataProvider.CurrentLanguageStr.Equals("ru"))
            {
                this.step1Btn.FontSize = 17 * rateSizeW;
                this.step2Btn.FontSize = 17 * rateSizeW;
            }
            else if (DataProvider.CurrentLanguageStr.Equals("tr"))
            {
                this.step1Btn.FontSize = 17 * rateSizeW;
                this.step2Btn.FontSize = 17 * rateSizeW;
            }
            else if (DataProvider.CurrentLanguageStr.Equals("hu"))
            {
                this.step1Btn.FontSize = 17 * rateSizeW;
                this.step2Btn.FontSize = 17 * rateSizeW;
                this.psInfo.FontSize = 16 * rateSizeW;
                this.psTitle.FontSize = 16 * rateSizeW;
                this.ps2Title.FontSize = 16 * rateSizeW;
            }
        }

        /// <summary>
        /// Each label, button and checkbox gets its text from DataProvider by query key; the Next,
        /// Cancel and Completed keys are reused on more than one button.
        /// </summary>
        private void MultiLanguageLab()
        {
            this.InputPinCodeTitle.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.InputPinCodeServer);
            this.InputPinCodeTitle2.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.InputPasswordDisplayOnClient);
            this.CancelBtn.Content= DataProvider.GetTranslatedStr(DataProvider.QueryData.Cancle);
            this.MatchBtn.Content= DataProvider.GetTranslatedStr(DataProvider.QueryData.Match);
            this.GroupTitle.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.InputGroupAndDeviceName);
            this.GroupNameTb.Text= DataProvider.GetTranslatedStr(DataProvider.QueryData.GounpName);
            this.DeviceNameTb.Text= DataProvider.GetTranslatedStr(DataProvider.QueryData.DeviceName);
            this.Cancel2Btn.Content= DataProvider.GetTranslatedStr(DataProvider.QueryData.Cancle);
            this.OKBtn.Content= DataProvider.GetTranslatedStr(DataProvider.QueryData.Next);
            this.step1Btn.Content= DataProvider.GetTranslatedStr(DataProvider.QueryData.SetFolder);
            this.step2Btn.Content= DataProvider.GetTranslatedStr(DataProvider.QueryData.SetPassword);
            this.psTitle.Text= DataProvider.GetTranslatedStr(DataProvider.QueryData.InputNewPassword);
            this.isUsePs.Content= DataProvider.GetTranslatedStr(DataProvider.QueryData.UsePassword);
            this.isPersonInfoBind.Content= DataProvider.GetTranslatedStr(DataProvider.QueryData.PsInfo);
            this.ComleteBtn.Content= DataProvider.GetTranslatedStr(DataProvider.QueryData.Completed);
            this.FirstPageNextBtn.Content= DataProvider.GetTranslatedStr(DataProvider.QueryData.Next);
            this.psInfo.Text= DataProvider.GetTranslatedStr(DataProvider.QueryData.PreUserSetting);
            this.SecondDeviceCompleteTb.Text= DataProvider.GetTranslatedStr(DataProvider.QueryData.MatchCompleted);
            this.Comlete2Btn.Content= DataProvider.GetTranslatedStr(DataProvider.QueryData.Completed);
            this.LastPagePreBtn.Content= DataProvider.GetTranslatedStr(DataProvider.QueryData.Previous);
            this.UserTBK.Text=DataProvider.GetTranslatedStr(DataProvider.QueryData.UserSetting);
            this.SettingTBK.Text= DataProvider.GetTranslatedStr(DataProvider.QueryData.Setting);
            this.ps2Title.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.ConfirmPassword);

            // The font family is set on the whole control, so it is inherited by every child that
            // does not set its own.
            if (DataProvider.isChinesseLanguage)
            {
                this.FontFamily = new FontFamily("Microsoft JhengHei");
            }


        }

        /// <summary>
        /// The PIN error text is cleared only when the box is emptied; a partial edit leaves an
        /// existing error visible.
        /// </summary>
        private void PinCodeInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.PinCodeInput.Text.Length == 0)
            {
                this.PinCodeErrTb.Text = string.Empty;
            }
        }

        private void MatchBtn_Click(object sender, RoutedEventArgs e)
        {
            // The typed PIN must match PinCodeTx exactly, as an ordinal string comparison of the
            // whole text.
            if (this.PinCodeInput.Text == this.PinCodeTx.Text)
            {

                // A successful PIN sends the same two-item array shape as SendGroupInfoBtn_Click,
                // but with a fixed first item and, as the second item, 'F' followed by the current
                // local time formatted to the minute as twelve digits.
                object[] matchDatas = new object[2];
                matchDatas[0] = "SmartSync";
                matchDatas[1] = "F" + string.Format("{0:yyyyMMddHHmm}", DateTime.Now);
                // The command is optional; without a bound command, or when CanExecute refuses,
                // nothing is sent but the view still moves on to step 1.
                if (this.SendGroupInfCMDBtn.Command!= null && this.SendGroupInfCMDBtn.Command.CanExecute(matchDatas))
                {
                    this.SendGroupInfCMDBtn.Command.Execute(matchDatas);
                }
                this.PinCodeErrTb.Text = string.Empty;
                step1Btn_Click(null,null);
            }
            else
            {
                // On a mismatch the translated error is shown and focus returns to the PIN box;
                // the typed text is kept.
                this.PinCodeErrTb.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.PinCodeErr);
                this.PinCodeInput.Focus();
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Both the group name and the device name must be non-empty; if either is missing the
        /// click does nothing and shows no message.
        /// </summary>
        private void SendGroupInfoBtn_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(this.GNInput.Text))
            {
                return;
            }
            if (string.IsNullOrEmpty(this.DNInput.Text))
            {
                return;
            }
            object[] matchDatas = new object[2];
            matchDatas[0] = this.GNInput.Text;
            matchDatas[1] = this.DNInput.Text;
            if (this.SendGroupInfCMDBtn.Command != null && this.SendGroupInfCMDBtn.Command.CanExecute(matchDatas))
            {
                this.SendGroupInfCMDBtn.Command.Execute(matchDatas);
            }
        }

        private void FirstPageNextBtn_Click(object sender, RoutedEventArgs e)
        {
            // Moves forward to the password step by reusing the step-2 button handler, so the
            // button and panel states stay consistent.
            this.step2Btn_Click(null, null);
        }

        /// <summary>
        /// Swaps the settings panel for the progress panel, then clears both password boxes before
        /// running the completion command with no parameter.
        /// </summary>
        private void ComleteBtn_Click(object sender, RoutedEventArgs e)
        {
            this.SettingGrid.Visibility = Visibility.Hidden;
            this.ProgressGrid.Visibility = Visibility.Visible;
            // The confirm handler is detached around Clear so clearing does not run its checks and
            // change the Complete and use-password states.
            this.PsWordConfirm.PasswordChanged -= new RoutedEventHandler(this.PsWordConfirm_PasswordChanged);
            this.PsWord.Clear();
            this.PsWordConfirm.Clear();
            this.PsWordConfirm.PasswordChanged += new RoutedEventHandler(this.PsWordConfirm_PasswordChanged);
            this.CompleteCMDBtn.Command.Execute(null);
        }

        private void LastPagePreBtn_Click(object sender, RoutedEventArgs e)
        {
            this.step1Btn_Click(null, null);
        }

        /// <summary>
        /// Editing the first password always clears the confirmation and hides both confirm
        /// indicators, so a stale match cannot survive a change to the first box.
        /// </summary>
        private void PsWord_PasswordChanged(object sender, RoutedEventArgs e)
        {
            this.PsWordConfirm.Clear();
            this.psWordConfirm_OK.Visibility = Visibility.Collapsed;
            this.psWordConfirm_error.Visibility = Visibility.Collapsed;
            // The first password counts as done only at exactly MaxLength characters; only then is
            // the confirm box enabled and focused.
            if (this.PsWord.Password.Length == this.PsWord.MaxLength)
            {
                this.psWord_OK.Visibility = Visibility.Visible;
                this.PsWordConfirm.IsEnabled = true;
                this.PsWordConfirm.Focus();
            }
            else
            {
                this.psWord_OK.Visibility = Visibility.Collapsed;
            }
        }

        private void PsWordConfirm_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Only a full-length confirmation is compared; anything shorter disables Complete and
            // the use-password checkbox.
            if (this.PsWordConfirm.Password.Length == this.PsWordConfirm.MaxLength)
            {
                //操作條件相同時
                if (this.PsWordConfirm.Password.Equals(this.PsWord.Password))
                {
                    this.psWordConfirm_OK.Visibility = Visibility.Visible;
                    this.psWordConfirm_error.Visibility = Visibility.Collapsed;
                    // On a match the password is copied into PsWordTx, and Complete and the
                    // use-password checkbox are enabled again.
                    this.PsWordTx.Text = this.PsWord.Password;
                    this.ComleteBtn.IsEnabled = true;
                    this.isUsePs.IsEnabled = true;
                    this.ComleteBtn.Focus();
                }
                else
                {
                    // On a mismatch Complete stays disabled, and the use-password checkbox is
                    // disabled too, so the option cannot be switched off until the entries match.
                    this.psWordConfirm_OK.Visibility = Visibility.Collapsed;
                    this.psWordConfirm_error.Visibility = Visibility.Visible;
                    this.ComleteBtn.IsEnabled = false;
                    this.isUsePs.IsEnabled = false;
                }
            }
            else
            {
                this.ComleteBtn.IsEnabled = false;
                this.isUsePs.IsEnabled = false;
            }
        }

        private void step1Btn_Click(object sender, RoutedEventArgs e)
        {
            this.curBtn = step1Btn;
            this.curView = settingSyncDevice;
        }

        private void step2Btn_Click(object sender, RoutedEventArgs e)
        {
            this.curBtn = step2Btn;
            this.curView = settingAccountNotifyView;
        }

        /// <summary>
        /// Runs on every visibility change, whether the panel is shown or hidden, and resets the
        /// group and device inputs and the settings/progress panels each time.
        /// </summary>
        private void InputPinCodeView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.PinCodeInput.Focus();
            this.DNInput.Clear();
            this.GNInput.Text = string.Empty;
            this.SettingGrid.Visibility = Visibility.Visible;
            this.ProgressGrid.Visibility = Visibility.Hidden;
        }

        private void isUsePs_Click(object sender, RoutedEventArgs e)
        {
            // When checked, both password boxes are enabled and Complete stays disabled until
            // PsWordConfirm_PasswordChanged sees a matching full-length confirmation.
            if (this.isUsePs.IsChecked == true && this.isUsePs.IsChecked.HasValue)
            {
                this.PsWord.IsEnabled = true;
                this.PsWordConfirm.IsEnabled = true;
                this.ComleteBtn.IsEnabled = false;
                this.PsWord.Focus();
            }
            else
            {
                // When unchecked, both boxes are cleared with their handlers detached so the
                // clears do not run the validation. All indicators are hidden and the boxes
                // disabled, and Complete is enabled so the user can finish without a password.
                this.PsWordConfirm.PasswordChanged -= new RoutedEventHandler(this.PsWordConfirm_PasswordChanged);
                this.PsWordConfirm.Clear();
                this.PsWordConfirm.PasswordChanged += new RoutedEventHandler(this.PsWordConfirm_PasswordChanged);
                this.psWordConfirm_OK.Visibility = Visibility.Collapsed;
                this.psWordConfirm_error.Visibility = Visibility.Collapsed;
                this.psWord_OK.Visibility = Visibility.Collapsed;
                this.PsWord.PasswordChanged -= new RoutedEventHandler(this.PsWord_PasswordChanged);
                this.PsWord.Clear();
                this.PsWord.PasswordChanged += new RoutedEventHandler(this.PsWord_PasswordChanged);
                this.PsWord.IsEnabled = false;
                this.PsWordConfirm.IsEnabled = false;
                this.ComleteBtn.IsEnabled = true;
                this.ComleteBtn.Focus();
            }
        }
    }
}
