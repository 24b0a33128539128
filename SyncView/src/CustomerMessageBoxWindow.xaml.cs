/*
 * Provides a scalable, translated replacement for the standard message box, with four buttons: OK,
 * Cancel, Yes and No. Create and Show both set the owner and texts and make visible only the
 * buttons that match the MessageBoxButton value. Show also opens the window modally and returns
 * result. Each button handler stores its MessageBoxResult in result and closes the window, which
 * ends ShowDialog. Size and fonts scale from the work-area width and are recomputed whenever user
 * preferences change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MultiLanguage;
using Microsoft.Win32;

namespace SyncView
{
    /// <summary>
    /// CustomerMessageBoxWindow.xaml 的交互逻辑
    /// </summary>
    public partial class CustomerMessageBoxWindow : Window
    {
        /// <summary>
        /// If the window is closed without a button, this keeps its default value,
        /// MessageBoxResult.None.
        /// </summary>
        public MessageBoxResult result;

        private double rateSizeW = 1;
        private double rateSizeH = 1;
        public CustomerMessageBoxWindow()
        {
            InitializeComponent();
            OkBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(DataProvider.QueryData.OK);
            CancelBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(DataProvider.QueryData.Cancle);
            // For Chinese, Microsoft JhengHei is set on the window and on the OK and Cancel
            // buttons; otherwise they use Arial.
            if (MultiLanguage.DataProvider.isChinesseLanguage)
            {
                this.FontFamily = new System.Windows.Media.FontFamily("Microsoft JhengHei");
                OkBtn.FontFamily = new System.Windows.Media.FontFamily("Microsoft JhengHei");
                CancelBtn.FontFamily = new System.Windows.Media.FontFamily("Microsoft JhengHei");
            }
            else
            {
                this.FontFamily = new System.Windows.Media.FontFamily("Arial");
                OkBtn.FontFamily = new System.Windows.Media.FontFamily("Arial");
                CancelBtn.FontFamily = new System.Windows.Media.FontFamily("Arial");
            }
            RefreshUI();
            // Preference changes are marshalled to the dispatcher so the resize runs on the UI
            // thread; failures are ignored.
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
            // Height is 0.53125 of the width. At 1920 wide the window is 640 by 340; at 1366 wide
            // it is about 455 by 242.
            double rate = 0.53125;
            rateSizeW = SystemParameters.WorkArea.Width / 1920;
            // Height scaling reuses the width ratio so the buttons keep their 185:62 proportions.
            rateSizeH = rateSizeW;
            this.Width = 640 * rateSizeW;
            this.Height = this.Width * rate;
            ResizeFont();
        }

        private void ResizeFont()
        {
            // Set on the window so the 20-point base size, scaled, is inherited by text that has
            // no size of its own.
            this.SetValue( TextBlock.FontSizeProperty, 20 * rateSizeW);
            TitleBar.SetValue(TextBlock.FontSizeProperty, 30 * rateSizeW);
            OkBtn.SetValue(HeightProperty, 62 * rateSizeH);
            OkBtn.SetValue(WidthProperty, 185 * rateSizeW);
            YesBtn.SetValue(HeightProperty, 62 * rateSizeH);
            YesBtn.SetValue(WidthProperty, 185 * rateSizeW);
            NoBtn.SetValue(HeightProperty, 62 * rateSizeH);
            NoBtn.SetValue(WidthProperty, 185 * rateSizeW);
            CancelBtn.SetValue(HeightProperty, 62 * rateSizeH);
            CancelBtn.SetValue(WidthProperty, 185 * rateSizeW);
            // For Dutch, the title size is set directly on MSTitle. This local value takes
            // precedence over any inherited size.
            if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("nl"))
            {
                MSTitle.FontSize = 25 * rateSizeW;
            }
        }


        /// <summary>
        /// Builds the window without showing it, so the caller shows it and reads result afterwards.
        /// Any button value not listed falls to the default case and shows OK only.
        /// </summary>
        public static CustomerMessageBoxWindow Create(Window owner, string title, string information, MessageBoxButton buttons)
        {
            CustomerMessageBoxWindow cMSWin = new CustomerMessageBoxWindow();
            cMSWin.Owner = owner;
            cMSWin.MSTitle.Text = title;
            cMSWin.MSLine.Text = information;
            // Only the buttons for the chosen set are made visible; the rest keep the visibility
            // they have in markup.
            switch (buttons)
            {
                case MessageBoxButton.OKCancel:
                    {
                        cMSWin.CancelBtn.Visibility = Visibility.Visible;
                        cMSWin.OkBtn.Visibility = Visibility.Visible;
                    } break;
                case MessageBoxButton.OK:
                    {
                        cMSWin.OkBtn.Visibility = Visibility.Visible;
                    } break;
                case MessageBoxButton.YesNoCancel:
                    {
                        cMSWin.CancelBtn.Visibility = Visibility.Visible;
                        cMSWin.YesBtn.Visibility = Visibility.Visible;
                        cMSWin.NoBtn.Visibility = Visibility.Visible;
                    } break;
                case MessageBoxButton.YesNo:
                    {
                        cMSWin.YesBtn.Visibility = Visibility.Visible;
                        cMSWin.NoBtn.Visibility = Visibility.Visible;
                    } break;
                default:
                    {
                        cMSWin.OkBtn.Visibility = Visibility.Visible;
                    } break;
            }
            return cMSWin;
        }


        public static MessageBoxResult Show(Window owner, string title, string information, MessageBoxButton buttons)
        {
            CustomerMessageBoxWindow cMSWin = new CustomerMessageBoxWindow();
            cMSWin.Owner = owner;
            cMSWin.MSTitle.Text = title;
            cMSWin.MSLine.Text = information;
            // Same button selection as Create, kept separately because Show opens the window
            // itself.
            switch (buttons)
            {
                case MessageBoxButton.OKCancel:
                    {
                        cMSWin.CancelBtn.Visibility = Visibility.Visible;
                        cMSWin.OkBtn.Visibility = Visibility.Visible;
                    } break;
                case MessageBoxButton.OK:
                    {
                        cMSWin.OkBtn.Visibility = Visibility.Visible;
                    } break;
                case MessageBoxButton.YesNoCancel:
                    {
                        cMSWin.CancelBtn.Visibility = Visibility.Visible;
                        cMSWin.YesBtn.Visibility = Visibility.Visible;
                        cMSWin.NoBtn.Visibility = Visibility.Visible;
                    } break;
                case MessageBoxButton.YesNo:
                    {
                        cMSWin.YesBtn.Visibility = Visibility.Visible;
                        cMSWin.NoBtn.Visibility = Visibility.Visible;
                    } break;
                default:
                    {
                        cMSWin.OkBtn.Visibility = Visibility.Visible;
                    } break;
            }
            // Blocks until a button handler, or the window's own close, ends the dialog. Only
            // after that is result read.
            cMSWin.ShowDialog();
            return cMSWin.result;
        }

      

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // Each handler writes result before Close, so the value is already set when ShowDialog
            // returns in Show.
            result = MessageBoxResult.OK;
            this.Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            result = MessageBoxResult.Cancel;
            this.Close();
        }

        private void YesBtn_Click(object sender, RoutedEventArgs e)
        {
            result = MessageBoxResult.Yes;
            this.Close();
        }

        private void NoBtn_Click(object sender, RoutedEventArgs e)
        {
            result = MessageBoxResult.No;
            this.Close();
        }

       
    }
}
