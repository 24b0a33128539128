/*
 * Shows a window with a translated message, a Cancel button and a continuously rotating image,
 * sized from the screen's work-area width. The size is computed once in the constructor and again
 * on every user-preference change. Cancel raises OnCancelDiscovery before closing, so subscribers
 * hear of it first. The animation starts when the window loads and is removed when it closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SyncView.Client
{
    /// <summary>
    /// DiscoveryDialog.xaml 的交互逻辑
    /// </summary>
    public partial class DiscoveryDialog : Window
    {
        public event dlg_onCancelDiscovery OnCancelDiscovery;
        public delegate void dlg_onCancelDiscovery();

        private double rateSizeW = 1;
        private double rateSizeH = 1;
        public DiscoveryDialog()
        {
            InitializeComponent();
            // Both captions come from the translation provider, so the text follows the current
            // language rather than the markup.
            MSLine.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.DiscoveryServer);
            CancelBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Cancle);
            RefreshUI();
            // Invoke moves RefreshUI onto the window's dispatcher thread, because RefreshUI sets
            // window properties. Any exception, such as one thrown while the window is shutting
            // down, is swallowed.
            Microsoft.Win32.UserPreferenceChangedEventHandler onPreferenceChanged = delegate(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
            {
                try
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        RefreshUI();
                    }));
                }
                catch
                { }
            };
            UserPreferenceSubscription.AttachUntilClosed(this, onPreferenceChanged);
        }

        private void RefreshUI()
        {
            double rate = 0.5625;
            // Everything is scaled against a 1920-wide work area. At 1280 wide, rateSizeW is about
            // 0.667, the window is about 427 by 240, and the font is about 13.3.
            rateSizeW = SystemParameters.WorkArea.Width / 1920;
            this.Width = 640 * rateSizeW;
            this.Height = this.Width * rate;
            // gdPanel is still null when the constructor calls this before the grid has loaded;
            // Grid_Loaded then applies the same font size.
            if (gdPanel != null)
                gdPanel.SetValue(TextBlock.FontSizeProperty, 20 * rateSizeW);
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (OnCancelDiscovery != null)
            {
                OnCancelDiscovery();
            }
            this.Close();
        }

        Grid gdPanel;
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // Keeps the grid so later RefreshUI calls can rescale its inherited TextBlock font
            // size.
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

        Storyboard imageRotateStoryboard;
        private void StartAnimation()
        {
            imageRotateStoryboard = new Storyboard();
            DoubleAnimation imageRotateAnimation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(2)));
            // This path needs RotateImg's RenderTransform to be a TransformGroup whose first child
            // is a RotateTransform; any other layout breaks the animation.
            Storyboard.SetTargetProperty(imageRotateAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(RotateTransform.Angle)"));
            imageRotateStoryboard.RepeatBehavior = RepeatBehavior.Forever;
            imageRotateStoryboard.Children.Add(imageRotateAnimation);
            // Started as controllable so that Remove in StopAnimation can stop it.
            RotateImg.BeginStoryboard(imageRotateStoryboard, HandoffBehavior.SnapshotAndReplace, true);
        }

        private void StopAnimation()
        {
            // The check covers a window that is closed before Window_Loaded has started the
            // storyboard.
            if (imageRotateStoryboard != null)
            {
                imageRotateStoryboard.Remove(RotateImg);
            }
            imageRotateStoryboard = null;
        }
    }
}
