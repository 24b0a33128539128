using System;
using System.Windows;
using System.Windows.Threading;
using MultiLanguage;

namespace SyncView
{
    /// <summary>
    /// The message box that closes itself: a CustomerMessageBoxWindow whose RestTimeTB counts down
    /// the seconds left, after which the window closes on its own.
    /// </summary>
    public static class CustomerMessageBoxSelfCloseWindow
    {
        /// <summary>
        /// Seconds the box stays open when no button is pressed.
        /// </summary>
        private const int CloseSeconds = 5;

        /// <summary>
        /// Blocks in ShowDialog like CustomerMessageBoxWindow.Show and returns the pressed button's
        /// result. When the time runs out, the box closes with OK if OK is its only button, and
        /// with the cautious answer (Cancel, or No for YesNo) otherwise.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string title, string information, MessageBoxButton buttons)
        {
            CustomerMessageBoxWindow cMSWin = CustomerMessageBoxWindow.Create(owner, title, information, buttons);
            int restSeconds = CloseSeconds;
            cMSWin.RestTimeTB.Text = RestTimeText(restSeconds);

            DispatcherTimer closeTimer = new DispatcherTimer();
            closeTimer.Interval = TimeSpan.FromSeconds(1);
            closeTimer.Tick += delegate(object sender, EventArgs e)
            {
                restSeconds--;
                if (restSeconds > 0)
                {
                    cMSWin.RestTimeTB.Text = RestTimeText(restSeconds);
                    return;
                }
                closeTimer.Stop();
                cMSWin.result = TimeOutResult(buttons);
                cMSWin.Close();
            };
            // The countdown starts once the box is shown, and a button press stops it.
            cMSWin.Loaded += delegate(object sender, RoutedEventArgs e)
            {
                closeTimer.Start();
            };
            cMSWin.Closed += delegate(object sender, EventArgs e)
            {
                closeTimer.Stop();
            };

            cMSWin.ShowDialog();
            return cMSWin.result;
        }

        /// <summary>
        /// For example "This window closes in 5 seconds."
        /// </summary>
        private static string RestTimeText(int restSeconds)
        {
            return DataProvider.GetTranslatedStr(DataProvider.QueryData.WinClosedIn5_1) + restSeconds + DataProvider.GetTranslatedStr(DataProvider.QueryData.WinClosedIn5_2);
        }

        private static MessageBoxResult TimeOutResult(MessageBoxButton buttons)
        {
            switch (buttons)
            {
                case MessageBoxButton.OKCancel:
                case MessageBoxButton.YesNoCancel:
                    return MessageBoxResult.Cancel;
                case MessageBoxButton.YesNo:
                    return MessageBoxResult.No;
                default:
                    return MessageBoxResult.OK;
            }
        }
    }
}
