/*
 * Implements a WPF window for a table conflict, with localized labels and a layout scaled to the
 * screen. The constructor sets the captions, then sizes the window and fonts in proportion to the
 * work-area width. It repeats that sizing whenever system user preferences change. Cancel runs a
 * bound command before closing. A delete-table dialog, sharing this window's DataContext, opens
 * when a watched button becomes enabled again after once being disabled.
 */
namespace SyncView.Client
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using Microsoft.Win32;

    /// <summary>
    /// ConflictTableDialog.xaml 的互動邏輯
    /// </summary>
    public partial class ConflictTableDialog : Window
    {
        /// <summary>
        /// Becomes true at the first enabled-to-disabled change of ShowDeleteTableBtn and is never
        /// reset.
        /// </summary>
        private bool firstDeleteTableEnable;
        private SliderListBox m_SliderListBox;
        private StackPanel m_sp;
        private ScrollViewer m_sv;
        /// <summary>
        /// Scale factor against a 1920-pixel-wide work area; RefreshUI sets the height rate equal
        /// to it, so proportions are kept.
        /// </summary>
        public double rateSizeW = 1;
        public double rateSizeH = 1;
        public ConflictTableDialog()
        {
            InitializeComponent();

            // 初始化名稱
            OkBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.OK);
            CancelBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Cancle);
            TabTitleTb.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ConflictTableTitle);

            // 字型更改
            if (MultiLanguage.DataProvider.isChinesseLanguage)
            {
                FontFamily = new FontFamily("Microsoft JhengHei");
            }

            RefreshUI();
            UserPreferenceSubscription.AttachUntilClosed(this, SystemEvents_UserPreferenceChanged);
        }
        /// <summary>
        /// Marshals the refresh onto the window's dispatcher thread. Any exception is swallowed, so
        /// the handler never throws back to its caller.
        /// </summary>
        void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    RefreshUI();
                });
            }
            catch { }
        }

        void RefreshUI()
        {
            // The window keeps its 1142 by 845 shape. With a 1920-wide work area, rate 1 gives
            // 1142 by 845. With 1280, rate ≈0.667 gives about 761 by 563.
            double defaultRate = 845 / 1142.0; // 預設視窗寬高比
            rateSizeW = SystemParameters.WorkArea.Width / 1920.0;
            rateSizeH = rateSizeW;

            Width = 1142 * rateSizeW;
            Height = Width * defaultRate;

            Tx20pt.Height = 60 * rateSizeH;

            Tx14pt.Width = 1086 * rateSizeW;

            // Font sizes depend on rateSizeW, so they must be set after it is computed.
            ResizeFont();
        }

        void ResizeFont()
        {
            //文字大小可以藉由繼承來自動更新
            TitleBar.SetValue(TextBox.FontSizeProperty, 28 * rateSizeW);
            TabTitleTb.FontSize = 19 * rateSizeW;
            DeviceNameTitle.SetValue(TextBox.FontSizeProperty, 20 * rateSizeW);
            Tx20pt.FontSize = 20 * rateSizeW;
            Tx14pt.FontSize = 14 * rateSizeW;

            // Runs after the default tab-title size so that Russian overrides 19 with the smaller
            // 16.
            if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("ru"))
            {
                TabTitleTb.FontSize = 16 * rateSizeW;
            }
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
          
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Runs the cancel command only when one is bound, then closes in either case.
            if(SyncCancelBtn.Command != null)
				SyncCancelBtn.Command.Execute(null);
            Close();
        }

        private void ShowDeleteTableBtn_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine("ShowDeleteTableBtn Old Value " + e.OldValue + " new Value " + e.NewValue + " Value " + e.Property);
            // A false-to-true change before any disabling does nothing. After the first disable,
            // every later re-enable opens a modal DeleteTableDialog.
            if (((bool)e.OldValue == true && (bool)e.NewValue == false) && firstDeleteTableEnable == false)
            {
                firstDeleteTableEnable = true;
            }
            else if (((bool)e.OldValue == false && (bool)e.NewValue == true) && firstDeleteTableEnable == true)
            {
                Server.DeleteTableDialog deleteTableDialog = new Server.DeleteTableDialog();
                deleteTableDialog.DataContext = this.DataContext;
                deleteTableDialog.Owner = this;
                deleteTableDialog.ShowDialog();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void ItemsControl_Loaded(object sender, RoutedEventArgs e)
        {
            ItemsControl ic = sender as ItemsControl;
            m_sp = FindVisualChild<StackPanel>(ic);
            m_sv = FindVisualChild<ScrollViewer>(ic);
            // Scroll bars are hidden, and the control is wrapped in a SliderListBox.
            m_sv.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            m_sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            m_SliderListBox = new SliderListBox(ic, true);
        }

        //FindVisualChild: Finds the first DependencyObject with
        //the specified type within the visual tree, starting
        //with a DependencyObject as origin
        private childItem FindVisualChild<childItem>(DependencyObject obj)
          where childItem : DependencyObject
        {
            // Depth-first pre-order search: a match at an earlier child, however deep, wins over
            // later siblings. Returns null when nothing in the subtree matches.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is childItem)
                    return (childItem)child;
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            return null;
        }
    }
}
