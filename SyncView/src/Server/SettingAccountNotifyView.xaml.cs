/*
 * Lets the user manage a sync group's password and devices: a checkbox turns password protection
 * on or off, a button opens the password dialog, and delete buttons remove a device after
 * confirmation. Text is localized and scaled to the work-area width at construction and again when
 * the user-preference handler runs. While loaded, the view listens to the group view model's
 * OnPrepareSync event and uses it to cancel or close whichever modal dialog is open. The
 * changePasswordDialog and messageBox fields are set only while a modal dialog is showing, which
 * is how that event knows what to close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SyncView.Server
{
    /// <summary>
    /// SettingAccountNotifyView.xaml 的交互逻辑
    /// </summary>
    public partial class SettingAccountNotifyView : UserControl
    {
        /// <summary>
        /// Holds the password dialog only while its ShowDialog call is running and is null at other
        /// times, so viewmodel_OnPrepareSync can tell whether one is open; messageBox follows the
        /// same pattern for the delete confirmation.
        /// </summary>
        ChangePsWordDialog changePasswordDialog;
        CustomerMessageBoxWindow messageBox;

        /// <summary>
        /// Taken from DataContext on Loaded; stays null if DataContext was null, and keeps its
        /// previous value if the cast throws.
        /// </summary>
        SyncViewModel.Server.GroupViewModel viewmodel;
        private double rateSizeW = 1.0;

        public SettingAccountNotifyView()
        {
            InitializeComponent();

            MultiLanguageLab();

            RefreshUI();

            UserPreferenceSubscription.AttachWhileLoaded(this, SystemEvents_UserPreferenceChanged);

            Loaded += new RoutedEventHandler(SettingAccountNotifyView_Loaded);

            Unloaded += SettingAccountNotifyView_Unloaded;
        }

        void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            try
            {
                // Invoke runs RefreshUI on the UI thread and waits for it to finish; any exception
                // is swallowed by the empty catch.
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
            rateSizeW = SystemParameters.WorkArea.Width / 1920.0;

            double rateSizeH = rateSizeW;

            // TextBlock.FontSize is inherited, so setting it on the control gives the default text
            // size to descendants that set none. The factor is the work-area width over 1920: 20
            // at a 1920-wide work area, about 13.3 at 1280.
            SetValue(TextBlock.FontSizeProperty, 20.0 * rateSizeW);

            isUsePsCB.Width = 450.0 * rateSizeW;
            isUsePsCB.Height = 60.0 * rateSizeH;
            isUsePsCB.FontSize = 26.0 * rateSizeW;
            
            if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("fr"))
            {
                ChangePsWordBtn.FontSize = 18.0 * rateSizeW;
            }
        }

        void SettingAccountNotifyView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The hard cast throws if DataContext is some other type, and the catch then
                // leaves the event unsubscribed.
                viewmodel = (SyncViewModel.Server.GroupViewModel)this.DataContext;
                if (viewmodel != null)
                {
                    viewmodel.OnPrepareSync += viewmodel_OnPrepareSync;
                }
            }
            catch
            {
            }
        }

        void SettingAccountNotifyView_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (viewmodel != null)
                {
                    viewmodel.OnPrepareSync -= viewmodel_OnPrepareSync;
                }
            }
            catch
            {
            }
        }

        void viewmodel_OnPrepareSync()
        {
            if (changePasswordDialog == null && messageBox == null)
            {
                return;
            }

            try
            {
                // Runs synchronously on the UI thread, where the dialogs live. Closing the message
                // box makes its ShowDialog call return, after which DelButton_Click clears the
                // field.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (changePasswordDialog != null)
                    {
                        changePasswordDialog.Cancel();
                    }
                    if (messageBox != null)
                    {
                        messageBox.Close();
                    }
                }));
            }
            catch
            {
            }
        }

        private void MultiLanguageLab()
        {
            isUsePsCB.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.UsePassword);
            ChangePsWordBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ChangePassword);

            if (MultiLanguage.DataProvider.isChinesseLanguage)
            {
                FontFamily = new System.Windows.Media.FontFamily("Microsoft JhengHei");
            }
        }

        private void CustomerButton_Loaded(object sender, RoutedEventArgs e)
        {
            var button = sender as CustomerButton;

            button.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Delete);
        }

        private void DelButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;

            var message = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.DeleteDevice);
            // Modal and owned by the main window. The result is read before the field is cleared,
            // and only OK executes DelDeviceCmdBtn's command with the clicked row's DataContext.
            messageBox = CustomerMessageBoxWindow.Create(App.Current.MainWindow, MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Sync), message, MessageBoxButton.OKCancel);
            messageBox.ShowDialog();
            var result = messageBox.result;
            messageBox = null;
            if (result == MessageBoxResult.OK)
            {
                DelDeviceCmdBtn.Command.Execute(button.DataContext);
            }
        }

        /// <summary>
        /// Walks up the visual tree from obj's parent for at most 40 steps. Returns the first
        /// ancestor of type childItem, or null if the root is reached or the limit runs out.
        /// </summary>
        childItem FindVisualParent<childItem>(DependencyObject obj) where childItem : DependencyObject
        {
            // search up the visual tree to find the first parent item that matches the requested type
            int MaxNumberOfTimesToRun = 40;
            for (int i = 0; obj != null && i < MaxNumberOfTimesToRun; i++)
            {
                DependencyObject parent = VisualTreeHelper.GetParent(obj);
                if ((parent != null) && (parent is childItem))
                {
                    return (childItem)parent;
                }
                else
                {
                    obj = parent;
                }
            }
            return null;
        }

        private void ChangePsWordBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the dialog with false, where the checkbox path passes true, bound to the
            // clicked button's DataContext.
            changePasswordDialog = new ChangePsWordDialog(false)
                {
                    DataContext = (sender as Button).DataContext
                };
            changePasswordDialog.Owner = App.Current.MainWindow;
            changePasswordDialog.ShowDialog();
            changePasswordDialog = null;
        }

        /// <summary>
        /// Checking opens the dialog in enable mode, and changePasswordDialog_OnCancel reverts the
        /// checkbox if it is cancelled. Unchecking clears the group password at once.
        /// </summary>
        private void isUsePsCB_Click(object sender, RoutedEventArgs e)
        {
            // Click is raised after the toggle, so IsChecked already holds the new state.
            bool? value = isUsePsCB.IsChecked;
            if (value == true && value != null)
            {
                changePasswordDialog = new ChangePsWordDialog(true);
                changePasswordDialog.DataContext = isUsePsCB.DataContext;
                changePasswordDialog.OnCancel += changePasswordDialog_OnCancel;
                changePasswordDialog.Owner = App.Current.MainWindow;
                changePasswordDialog.ShowDialog();
                changePasswordDialog = null;
            }
            else
            {
                var group = isUsePsCB.DataContext as SyncModel.Server.SyncGroup;
                group.PassWord = string.Empty;
            }
        }

        void changePasswordDialog_OnCancel(bool bDisplayDefaultPassword)
        {
            try
            {
                // The checkbox is reverted only when the dialog reports true, both on screen and
                // in the view model's syncGroup; a false cancel leaves both unchanged.
                if (bDisplayDefaultPassword)
                {
                    this.isUsePsCB.IsChecked = false;

                    var syncGroup = this.viewmodel.syncGroup;

                    if (syncGroup != null)
                    {
                        syncGroup.UsePassWord = false;
                    }
                }
            }
            catch { }
        }
    }
}
