/*
 * Shows the conflict-table window, which localizes its buttons and title and scales its size and
 * fonts from the work area against a 1920x1080 base. It also re-centers itself once loaded. When
 * the templated item list loads, a depth-first visual-tree search finds its first StackPanel and
 * ScrollViewer, hides the scroll bars and builds a SliderListBox over the list. Cancel runs the
 * bound cancel command before closing. Enable changes on the delete-table button can open a modal
 * DeleteTableDialog that shares this window's DataContext.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SyncView.Server
{
    /// <summary>
    /// ConflictTableDialog.xaml 的互動邏輯
    /// </summary>
    public partial class ConflictTableDialog : Window
    {
        /// <summary>
        /// Scale factors against a 1920x1080 base; the constructor sets them and Window_Loaded and
        /// ResizeFont reuse them.
        /// </summary>
        public double rateSizeW = 1;
        public double rateSizeH = 1;

        private SliderListBox m_SliderListBox;
        private StackPanel m_sp;
        private ScrollViewer m_sv;

        /// <summary>
        /// Stays false until the delete-table button is first disabled, and is never reset
        /// afterwards.
        /// </summary>
        private bool firstDeleteTableEnable=false;

        public ConflictTableDialog()
        {
            InitializeComponent();

            OkBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Next);//next
            CancelBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Cancle);//Cancel
            TabTitleTb.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ConflictTableTitle);
            
            if (MultiLanguage.DataProvider.isChinesseLanguage)
            {
                FontFamily = new FontFamily("Microsoft JhengHei");
            }

            // A 1280x720 work area gives factors of about 0.667, so the window becomes roughly 761
            // by 563.
            rateSizeW = SystemParameters.WorkArea.Width / 1920;
            rateSizeH = SystemParameters.WorkArea.Height / 1080;

            Width = 1142 * rateSizeW;
            Height = 845 * rateSizeH;

            Tx20pt.Height = 60 * rateSizeH;
            Tx14pt.Width = 1086 * rateSizeW;
            ResizeFont();
        }

        private void ResizeFont()
        {
            TitleBar.SetValue(TextBlock.FontSizeProperty, 30 * rateSizeW);
            DeviceNameTitle.SetValue(TextBlock.FontSizeProperty, 20 * rateSizeW);
            Tx20pt.FontSize =20 * rateSizeW;
            Tx14pt.FontSize = 14 * rateSizeW;
        }

        void OkBtn_Click(object sender, RoutedEventArgs e)
        {
        }

        void CancelBtn_Click(object sender, RoutedEventArgs e)
        {

            // The cancel command runs only when one is bound; the window closes either way.
            if (SyncCancelBtn.Command!=null)
            {
                SyncCancelBtn.Command.Execute(null);
            }
            Close();
        }

        //detect is delete able?
        private void ShowDeleteTableBtn_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

            Console.WriteLine("ShowDeleteTableBtn Old Value " + e.OldValue + " new Value " + e.NewValue + " Value " + e.Property);

            // The first true-to-false change only arms the flag; after that, every false-to-true
            // change opens the delete dialog, modal and owned by this window.
            if ((bool)e.OldValue == true && (bool)e.NewValue == false && firstDeleteTableEnable == false)
            {
                firstDeleteTableEnable = true;
            }
            else if ((bool)e.OldValue == false && (bool)e.NewValue == true && firstDeleteTableEnable == true)
            {
                DeleteTableDialog deleteTableDialog = new DeleteTableDialog();
                deleteTableDialog.DataContext = DataContext;
                deleteTableDialog.Owner = this;
                deleteTableDialog.ShowDialog();
            }

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Width = 1142 * rateSizeW;
            this.Height = 845 * rateSizeH;
            // Centers within the work area: with a 1920-wide area and rate 1, Left is (1920 -
            // 1142) / 2 = 389.
            this.Left = (SystemParameters.WorkArea.Width - this.Width) / 2;
            this.Top = (SystemParameters.WorkArea.Height - this.Height) / 2;
        }


        private void ItemsControl_Loaded(object sender, RoutedEventArgs e)
        {
            ItemsControl list = sender as ItemsControl;
            m_sp = FindVisualChild<StackPanel>(list);
            // Requires the list's template to contain a ScrollViewer, since the next lines use
            // m_sv without a null check.
            m_sv = FindVisualChild<ScrollViewer>(list);
            m_sv.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            m_sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            m_SliderListBox = new SliderListBox(list, true);
        }


        //大部分查找控件都用此方法
        private childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
        {
            // Checks each child, then searches that child's subtree before moving to the next
            // sibling, so the first match in depth-first order wins; null means no descendant has
            // the type.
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
