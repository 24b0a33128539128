/*
 * Connecting dialog with a translated message, a spinning image and a Cancel button, sized from
 * the work-area width like the other windows here. Loading the window starts an endless rotation
 * storyboard, and closing it removes that storyboard. Cancel runs the bound sync-cancel command,
 * raises OnCancel for subscribers and then closes the window, which in turn stops the animation.
 * The grid's font size is scaled once the grid has loaded and again on each user-preference
 * change.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Windows.Controls;
using MultiLanguage;
using System.Windows.Interop;

namespace SyncView.Client
{
    /// <summary>
    /// SyncInitDialog.xaml 的互動邏輯
    /// </summary>
    public partial class SyncInitDialog : Window
    {
        // client dialog cancel button click delegate
        public delegate void dlg_OnCancel();
        // client dialog cancel button click event
        public event dlg_OnCancel OnCancel;
        /// <summary>
        /// Grid captured in Grid_Loaded; it is null until then, which is why RefreshUI checks it.
        /// </summary>
        private Grid gdPanel;
        private double rateSizeW = 1;
        private double rateSizeH = 1;

        public SyncInitDialog()
        {
            InitializeComponent();
            MSLine.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Connecting);
            CancelBtn.Content = DataProvider.GetTranslatedStr(DataProvider.QueryData.Cancle);
            RefreshUI();
            UserPreferenceSubscription.AttachUntilClosed(this, SystemEvents_UserPreferenceChanged);
        }

        /// <summary>
        /// 偵測螢幕解析度變動事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            try
            {
                // Marshals the resize to the window's dispatcher; exceptions are discarded.
                Dispatcher.Invoke(delegate () { RefreshUI(); });
            }
            catch
            {

            }
        }

        /// <summary>
        /// 刷新UI大小
        /// </summary>
        private void RefreshUI()
        {
            // At scale 1 the window is 640 × 340; a 1366-wide work area gives scale 0.711 and
            // about 455 × 242.
            double RatioSize = 0.53125;
            rateSizeW = SystemParameters.WorkArea.Width / 1920;
            rateSizeH = rateSizeW;
            Width = 640 * rateSizeW;
            Height = Width * RatioSize;
            if (gdPanel != null)
            {
                gdPanel.SetValue(TextBlock.FontSizeProperty, 20 * rateSizeW);
            }
        }
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // The sync-cancel command runs before subscribers are told and before Close, so it
            // executes while the window is still open.
            SyncCancelBtn.Command.Execute(null);
            if (OnCancel != null)
            {
                OnCancel();
            }
            // Closing raises Closed, whose handler stops the spin.
            Close();
        }
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // The font size set here is inherited by TextBlocks in the grid: 20 × scale, for
            // example 20 on a 1920-wide work area.
            gdPanel = sender as Grid;
            gdPanel.SetValue(TextBlock.FontSizeProperty, 20 * rateSizeW);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            StartAnimation();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            StopAnimation();
        }

        private Storyboard imageRotateStoryboard = null;

        private void StartAnimation()
        {
            imageRotateStoryboard = new Storyboard();
            // One full turn every 2 seconds, repeated forever by the storyboard.
            DoubleAnimation da = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(2)));
            // This path needs the image's RenderTransform to be a TransformGroup whose first child
            // is a RotateTransform.
            Storyboard.SetTargetProperty(da, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(RotateTransform.Angle)"));
            imageRotateStoryboard.RepeatBehavior = RepeatBehavior.Forever;
            imageRotateStoryboard.Children.Add(da);
            // Controllable (true) so that StopAnimation can Remove it; SnapshotAndReplace drops any
            // earlier spin.
            RotateImg.BeginStoryboard(imageRotateStoryboard, HandoffBehavior.SnapshotAndReplace, true);
        }

        /// <summary>
        /// 停止動畫
        /// </summary>
        private void StopAnimation()
        {
            // The null check and reset make a second call, or a call before StartAnimation, do
            // nothing.
            if (imageRotateStoryboard != null)
                imageRotateStoryboard.Remove(RotateImg);
            imageRotateStoryboard = null;
        }
    }
}
