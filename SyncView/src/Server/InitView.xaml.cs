/*
 * Draws a resolution-scaled progress indicator by clipping the Bar element to a width proportional
 * to the current progress. Behind it, a rectangle twice the control's width slides one control
 * width on a 40-second loop. Sizes and the font come from the work-area width over 1920 and are
 * recomputed on user-preference changes through the subscription made in the constructor. The last
 * shown progress is kept so a rescale can redraw the clip at the same value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SyncView.Server
{
    /// <summary>
    /// InitView.xaml 的互動邏輯
    /// </summary>
    public partial class InitView : UserControl
    {
        public double rateSizeW = 1;
        public double rateSizeH = 1;
        /// <summary>
        /// Progress at or below this floor is drawn as the floor, so the bar never shows narrower
        /// than 4 units.
        /// </summary>
        private double min_progressValue = 4;
        private double lastProgressValue;
        /// <summary>
        /// Set once the first animation starts; RefreshUI checks it so the animation is not
        /// restarted before Loaded.
        /// </summary>
        private bool isLoaded = false;

        public InitView()
        {
            InitializeComponent();
            lastProgressValue = min_progressValue;
            RefreshUI_Init();
            UserPreferenceSubscription.AttachWhileLoaded(this, SystemEvents_UserPreferenceChanged);
        }

        void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            try
            {
                // Dispatcher.Invoke runs the refresh on this control's UI thread, and any
                // exception from it is swallowed.
                Dispatcher.Invoke(() => RefreshUI());
            }
            catch
            {
            }
        }

        private void RefreshUI_Init()
        {
            double prgHeightToWidthRate = 0.12045889101338432;
            rateSizeW = SystemParameters.WorkArea.Width / 1920.0;
            // Both factors come from the work-area width, so vertical sizes scale with width too.
            rateSizeH = (SystemParameters.WorkArea.Width / 1920.0);
            this.Width = 523 * rateSizeW;
            this.Height = (this.Width) * prgHeightToWidthRate;
            tx.FontSize = 18 * rateSizeW;
            Bar.Clip = new RectangleGeometry(new Rect(0, 0,
                5.23 * lastProgressValue*rateSizeW, 60 * rateSizeH));
            rectProgressBar.Width = 1046 * rateSizeW;
            rectProgressBar.Height = 60 * rateSizeH;
        }

        private void RefreshUI()
        {

            double lastRateW = rateSizeW;
            double prgHeightToWidthRate = 0.12045889101338432;
            rateSizeW = SystemParameters.WorkArea.Width / 1920.0;
            rateSizeH = SystemParameters.WorkArea.Width / 1920.0;
            this.Width = 523 * rateSizeW;
            this.Height = (this.Width) * prgHeightToWidthRate;
            tx.FontSize = 18 * rateSizeW;

            Bar.Clip = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0,
                 5.23 * lastProgressValue * rateSizeW, 60 * rateSizeH));

            rectProgressBar.Width = 1046 * rateSizeW;
            rectProgressBar.Height = 60 * rateSizeH;
            // The animation's start margin depends on rateSizeW, so it is restarted only after
            // loading and only when the factor changed.
            if (isLoaded == true && lastRateW != rateSizeW)
            {
                ApplyAnimation();
            }
        }

        private void Ps_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

            // At rate 1, value 50 clips Bar to 261.5 wide, half the 523 control width; value 2 is
            // raised to 4 and clips to 20.92.
            if (e.NewValue > min_progressValue)
            {
                Bar.Clip = new RectangleGeometry(new Rect(0, 0,
                   5.23 * e.NewValue * rateSizeW, 60 * rateSizeH));
                lastProgressValue = e.NewValue;
            }
            else
            {
                Bar.Clip = new RectangleGeometry(new Rect(0, 0,
                        5.23 * min_progressValue * rateSizeW, 60 * rateSizeH));
                lastProgressValue = min_progressValue;
            }
        }


        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyAnimation();
            isLoaded = true;
        }

        private void ApplyAnimation()
        {
            // Slides from one control width to the left back to zero margin over 40 seconds and
            // repeats forever; a new BeginAnimation call replaces the running one.
            ThicknessAnimation animation = new ThicknessAnimation(new Thickness(-523 * rateSizeW, 0, 0, 0),
              new Thickness(0, 0, 0, 0),
              new Duration(TimeSpan.FromSeconds(40.0)));
            animation.RepeatBehavior = RepeatBehavior.Forever;
            rectProgressBar.BeginAnimation(FrameworkElement.MarginProperty, animation);
        }


    }
}
