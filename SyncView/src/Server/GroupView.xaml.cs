/*
 * Code-behind for a group panel that lists devices and can swap that list for an embedded settings
 * view inside an expander. When the control is loaded, it subscribes to the view model's
 * prepare-sync event and sizes the device list font for the current UI language. On unload, it
 * removes that subscription. When a sync is being prepared, the expander is forced closed.
 * Expanding or collapsing the expander toggles the device list, runs the settings button's
 * command, and enables or disables a scroll presenter deep inside the enclosing TabControl's
 * template.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SyncView.Server
{
    /// <summary>
    /// GroupView.xaml 的交互逻辑
    /// </summary>
    public partial class GroupView : UserControl
    {
        public GroupView()
        {
            InitializeComponent();

            this.Loaded += GroupView_Loaded;
            this.Unloaded += new RoutedEventHandler(GroupView_UnLoaded);
        }

        void GroupView_UnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // If DataContext is some other type, the cast throws and the empty catch ignores
                // it. A null DataContext casts to null and is skipped.
                SyncViewModel.Server.GroupViewModel viewmodel = (SyncViewModel.Server.GroupViewModel)DataContext;
                if (viewmodel != null)
                {
                    // A new delegate for the same method and instance compares equal, so this
                    // removes the handler added in Loaded and stops the view model from calling
                    // back into an unloaded view.
                    viewmodel.OnPrepareSync -= new SyncViewModel.Server.GroupViewModel.dlg_OnPrepareSync(viewmodel_OnPrepareSync);
                }
            }
            catch
            {
 
            }
            
        }

        void GroupView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                SyncViewModel.Server.GroupViewModel viewmodel = (SyncViewModel.Server.GroupViewModel)DataContext;
                if (viewmodel != null)
                {
                    viewmodel.OnPrepareSync += new SyncViewModel.Server.GroupViewModel.dlg_OnPrepareSync(viewmodel_OnPrepareSync);
                }
            }
            catch
            {
 
            }

            // Languages not matched below keep the font size set in XAML. For example, "ru" gives
            // 13 and "de" gives 18.
            if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("de"))
            {
                DevItemsControl.FontSize = 18;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("nl"))
            {
                DevItemsControl.FontSize = 15;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("pt-BR"))
            {
                DevItemsControl.FontSize = 16;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("cs"))
            {
                DevItemsControl.FontSize = 16;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("es"))
            {
                DevItemsControl.FontSize = 14;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("fr"))
            {
                DevItemsControl.FontSize = 13;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("hu"))
            {
                DevItemsControl.FontSize = 15;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("it"))
            {
                DevItemsControl.FontSize = 18;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("pl"))
            {
                DevItemsControl.FontSize = 18;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("ru"))
            {
                DevItemsControl.FontSize = 13;
            }
            else if (MultiLanguage.DataProvider.CurrentLanguageStr.Equals("tr"))
            {
                DevItemsControl.FontSize = 16;
            }
        }

        void viewmodel_OnPrepareSync()
        {
            try
            {
                // Invoke runs the check on the UI thread and blocks the caller until it finishes.
                // Setting IsExpanded to false raises Expander_Collapsed, which restores the device
                // list.
                this.Dispatcher.Invoke(() =>
                {
                    if (SettingExpander.IsExpanded == true)
                    {
                        SettingExpander.IsExpanded = false;
                    }
                });
            }
            catch
            { }
        }

        private void Expander_Expanded(object sender, RoutedEventArgs e)
        {
            DevItemsGrid.Visibility = Visibility.Collapsed;

            TabControl ParentTab = FindVisualParent<TabControl>(this);
            // The path is six GetChild calls from the TabControl, taking index 1 at the last
            // level. If the template differs, GetChild throws or the cast yields null.
            ChangeToSettingBtn.Command.Execute(true);
            ((VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(ParentTab, 0), 0), 0), 0), 0), 1)) as ScrollContentPresenter).IsEnabled = false;

            // A fresh SettingView is created on every expansion. Collapsing releases it by
            // clearing Content.
            SettingExpander.Content = new SettingView();
        }

        private void Expander_Collapsed(object sender, RoutedEventArgs e)
        {
            DevItemsGrid.Visibility = Visibility.Visible;

            TabControl ParentTab = FindVisualParent<TabControl>(this);
            ChangeToSettingBtn.Command.Execute(false);
            // These steps reverse the expansion and re-enable the same ScrollContentPresenter.
            SettingExpander.Content = null;
            ((VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(ParentTab, 0), 0), 0), 0), 0), 1)) as ScrollContentPresenter).IsEnabled = true;
        }

        /// <summary>
        /// This walks up one ancestor per step. It returns null only after 30 ancestors have been
        /// checked without finding the requested type.
        /// </summary>
        private childItem FindVisualParent<childItem>(DependencyObject obj) where childItem : DependencyObject
        {
            for (int i = 0; i < 30; i++)
            {
                DependencyObject parent = VisualTreeHelper.GetParent(obj);
                if (parent != null && parent is childItem)
                    return (childItem)parent;
                else
                    obj = parent;
            }
            return null;
        }

        private void DevItemsControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
        {
            // The search is depth-first. Each child is tested before its own descendants, so the
            // first match in that order is returned.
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

        private void DeviceView_Loaded(object sender, RoutedEventArgs e)
        {
            ImageBrush backgroundBrush = this.TryFindResource("RightPanelBg") as ImageBrush;

            // The row is the root of the ItemTemplate, so its parent is the row's container.
            int index = DevItemsControl.ItemContainerGenerator.IndexFromContainer(VisualTreeHelper.GetParent(sender as UserControl));

            // Only the first two rows have an effect; other indexes, including -1 for a
            // non-container parent, change nothing. Because the line is hidden for row 0 and shown
            // again for row 1, its final state depends on which row loads last.
            if (index == 0)
            {
                MiddleLine.Visibility = System.Windows.Visibility.Hidden;
            }

            if (index == 1)
            {
                (sender as UserControl).Background = backgroundBrush;
                MiddleLine.Visibility = System.Windows.Visibility.Visible;
            }
        }

    }
}
