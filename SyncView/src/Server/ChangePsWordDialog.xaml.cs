/*
 * Runs a three-step password change: old password, then new password, then confirmation. Each box
 * unlocks the next only when its text reaches the box's MaxLength. The PasswordChanged handlers
 * call the matching LostFocus handlers as soon as a box is full, so checks run without the user
 * leaving the box. The old password is compared with PsWordTx.Text. When the dialog is built for
 * the default password, the old box is pre-filled and locked, and that check is skipped. Cancel
 * raises OnCancel with that mode flag before closing; OK stores the new password only after the
 * confirmation matches.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MultiLanguage;
using Microsoft.Win32;

namespace SyncView.Server
{
    /// <summary>
    /// ChangePsWordDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ChangePsWordDialog : Window
    {
        public event dlg_OnCancel OnCancel;
        /// <summary>
        /// Subscribers get the flag the dialog was built with, so they can tell which mode was
        /// cancelled.
        /// </summary>
        public delegate void dlg_OnCancel(bool bDisplayDefaultPassword);
        public bool IsDisplayDefaultPassword { get; private set; }
        public double rateSizeW = 1;
        public double rateSizeH = 1;
        public ChangePsWordDialog(bool bDisplayDefaultPassword)
        {
            InitializeComponent();
            MultiLanguageLab();
            IsDisplayDefaultPassword = bDisplayDefaultPassword;
            if (IsDisplayDefaultPassword)
            {
                // In default-password mode the old box holds a fixed value and is disabled, so the
                // user starts at the new password.
                OldPsWord.Password = "12345678";
                OldPsWord.IsEnabled = false;
                NewPsWord.IsEnabled = true;
                NewPsWord.Focus();
            }
            else
            {
                // In normal mode the user must first enter the current password, which
                // OldPsWord_LostFocus checks.
                OldPsWord.Focus();
            }
            RefreshUI();
            // The resize is sent to the dispatcher thread on each preference change; exceptions
            // are swallowed.
            UserPreferenceChangedEventHandler onPreferenceChanged = delegate(object sender, UserPreferenceChangedEventArgs e)
            {
                try
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        RefreshUI();
                    }));
                }
                catch
                {

                }
            };
            UserPreferenceSubscription.AttachUntilClosed(this, onPreferenceChanged);
        }

        private void RefreshUI()
        {
            // At 1920 wide this gives a 640 by 340 window, and ratio 1 for all font sizes below.
            double rate = 0.53125;
            rateSizeW = SystemParameters.WorkArea.Width / 1920;
            rateSizeH = rateSizeW;
            this.Width = 640 * rateSizeW;
            this.Height = this.Width * rate;
            ResizeFont();
        }

        /// <summary>
        /// Public so that outside code can cancel the same way the Cancel button does: notify, then
        /// close.
        /// </summary>
        public void Cancel()
        {
            if (OnCancel != null)
            {
                OnCancel(IsDisplayDefaultPassword);
            }
            this.Close();
        }

        private void MultiLanguageLab()
        {
            MSTitle.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.ChangePassword);
            psLab1.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.InputExitPassword);
            psLab2.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.InputNewPassword );
            psLab3.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.ConfirmPassword);
            OkBtn.Content = DataProvider.GetTranslatedStr(DataProvider.QueryData.OK);
            CancelBtn.Content = DataProvider.GetTranslatedStr(DataProvider.QueryData.Cancle);
            if (MultiLanguage.DataProvider.isChinesseLanguage)
            {
                // Only Chinese changes the font family; every other language keeps the one from
                // markup.
                this.FontFamily = new System.Windows.Media.FontFamily("Microsoft JhengHei");
            }
        }

        private void ResizeFont()
        {
            TitleBar.SetValue(TextBlock.FontSizeProperty, 30 * rateSizeW);
            // The window-level size is inherited by the labels unless a branch below gives them a
            // smaller local size.
            this.SetValue(TextBlock.FontSizeProperty, 20 * rateSizeW);
            OkBtn.SetValue(TextBlock.FontSizeProperty, 20 * rateSizeW);
            CancelBtn.SetValue(TextBlock.FontSizeProperty, 20 * rateSizeW);
            // Label sizes are 15 for German and Russian and 16 for Dutch and French; at 1920 wide,
            // other languages keep the inherited 20.
            if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("de"))
            {
                psLab1.FontSize = 15 * rateSizeW;
                psLab2.FontSize = 15 * rateSizeW;
                psLab3.FontSize = 15 * rateSizeW;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("nl"))
            {
                psLab1.FontSize = 16 * rateSizeW;
                psLab2.FontSize = 16 * rateSizeW;
                psLab3.FontSize = 16 * rateSizeW;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("ru"))
            {
                psLab1.FontSize = 15 * rateSizeW;
                psLab2.FontSize = 15 * rateSizeW;
                psLab3.FontSize = 15 * rateSizeW;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("fr"))
            {
                psLab1.FontSize = 16 * rateSizeW;
                psLab2.FontSize = 16 * rateSizeW;
                psLab3.FontSize = 16 * rateSizeW;
            }
        }

        /// <summary>
        /// The new password is written to PsWordTx.Text, whose two-way binding hands it to the
        /// group's PassWord. This happens only when the confirmation is full length and matches.
        /// </summary>
        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // If the confirmation is shorter than MaxLength, a click does nothing.
            if (ConfirmPsWord.Password.Length == ConfirmPsWord.MaxLength)
            {
                if (ConfirmPsWord.Password.Equals(NewPsWord.Password))
                {
                    PsWordTx.Text = NewPsWord.Password;
                    Close();
                }
                else
                {
                    // A mismatch shows the error mark and disables OK until the confirmation or
                    // the new password changes.
                    ConfirmOK.Visibility = Visibility.Hidden;
                    ConfirmError.Visibility = Visibility.Visible;
                    OkBtn.IsEnabled = false;
                }
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Cancel();
        }

        private void OldPsWord_LostFocus(object sender, RoutedEventArgs e)
        {
            // In default-password mode there is nothing to check, because the old box is locked
            // and pre-filled.
            if (IsDisplayDefaultPassword)
            {
                return;
            }
            if (PsWordTx.Text.Equals(OldPsWord.Password))
            {
                // A match locks the old box so it can't be changed after checking, and moves the
                // user on to the new password.
                NewPsWord.IsEnabled = true;
                OldPsWord.IsEnabled = false;
                PsWordOK.Visibility = Visibility.Visible;
                PsWordError.Visibility = Visibility.Hidden;
                NewPsWord.Focus();
            }
            else
            {
                // A wrong but partial entry is left alone so typing can go on. A full-length wrong
                // entry is flagged and cleared, and clearing makes the length 0, so the re-check
                // in PasswordChanged does not run again.
                if (OldPsWord.Password.Length == OldPsWord.MaxLength)
                {
                    PsWordOK.Visibility = Visibility.Hidden;
                    PsWordError.Visibility = Visibility.Visible;
                    OldPsWord.Clear();
                }
            }
        }

        private void ConfirmPsWord_LostFocus(object sender, RoutedEventArgs e)
        {
            if (ConfirmPsWord.Password.Length == ConfirmPsWord.MaxLength)
            {
                // A match enables OK and moves focus to it, which is the only path on which OK is
                // enabled.
                if (ConfirmPsWord.Password.Equals(NewPsWord.Password))
                {
                    ConfirmOK.Visibility = Visibility.Visible;
                    ConfirmError.Visibility = Visibility.Hidden;
                    OkBtn.IsEnabled = true;
                    OkBtn.Focus();
                }
                else if (NewPsWord.Password.Length == NewPsWord.MaxLength)
                {
                    ConfirmOK.Visibility = Visibility.Hidden;
                    ConfirmError.Visibility = Visibility.Visible;
                    OkBtn.IsEnabled = false;
                }
            }
        }

        private void NewPsWord_LostFocus(object sender, RoutedEventArgs e)
        {
            if (NewPsWord.Password.Length == NewPsWord.MaxLength)
            {
                // If the confirmation is already full, for example after the new password was
                // edited, the comparison runs again; otherwise the confirm box is unlocked and
                // focused.
                if (ConfirmPsWord.Password.Length == ConfirmPsWord.MaxLength)
                {
                    ConfirmPsWord_LostFocus(sender, e);
                }
                else
                {
                    ConfirmPsWord.IsEnabled = true;
                    ConfirmPsWord.Focus();
                }
            }
        }

        private void OldPsWord_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Runs the old-password check the moment the last character is typed.
            if (OldPsWord.Password.Length == OldPsWord.MaxLength)
            {
                OldPsWord_LostFocus(sender, e);
            }
        }

        private void NewPsWord_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (NewPsWord.Password.Length == NewPsWord.MaxLength)
            {
                NewPsWord_LostFocus(sender, e);
            }
            else
            {
                // Any length short of full clears both marks and disables OK, so a match made
                // earlier can't be submitted after the new password is edited.
                ConfirmOK.Visibility = Visibility.Hidden;
                ConfirmError.Visibility = Visibility.Hidden;
                OkBtn.IsEnabled = false;
            }
        }

        private void ConfirmPsWord_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (ConfirmPsWord.Password.Length == ConfirmPsWord.MaxLength)
            {
                ConfirmPsWord_LostFocus(sender, e);
            }
            else
            {
                // A confirmation being edited loses its mark and disables OK until it is full and
                // is compared again.
                ConfirmOK.Visibility = Visibility.Hidden;
                ConfirmError.Visibility = Visibility.Hidden;
                OkBtn.IsEnabled = false;
            }
        }
    }
}
