/*
 * Sizes a progress strip to the screen's work area. It shows progress by clipping the bar while a
 * wide rectangle slides endlessly behind it. The scale factor rateSizeW is the work-area width
 * over 1920; it is reused for width, height, font size and clip, and rateSizeH is kept equal to
 * it. The constructor sizes the control once, each user-preference change resizes it again, and
 * the Loaded handler starts the slide animation, which is restarted only when the scale later
 * changes.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace SyncView.Client
{
    /// <summary>
    /// InitView.xaml 的互動邏輯
    /// </summary>
    public partial class InitView : UserControl
    {

        /// <summary>
        /// Last clipped progress value, kept so a resize can redraw the clip at the current
        /// progress; it is never below min_progressValue.
        /// </summary>
        private double lastProgressValue;
        private double min_progressValue = 4;

        /// <summary>
        /// Set only after Loaded has started the animation; RefreshUI checks it so it never starts
        /// an animation before the control loads.
        /// </summary>
        private bool isLoaded = false;
        public double rateSizeW = 1;
        public double rateSizeH = 1;

        public InitView()
        {
            InitializeComponent();
            lastProgressValue = min_progressValue;
            RefreshUI_Init();
            UserPreferenceSubscription.AttachWhileLoaded(this, SystemEvents_UserPreferenceChanged);
        }

        private void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            try
            {
                // Runs the resize on this control's dispatcher thread; any exception from it is
                // discarded.
                this.Dispatcher.Invoke(new Action(() => { RefreshUI(); }));
            }
            catch
            {

            }

        }

        /// <summary>
        /// 起始時刷新UI大小
        /// </summary>
        private void RefreshUI_Init()
        {
            double RatioSize = 63.0 / 523;
            rateSizeW = SystemParameters.WorkArea.Width / 1920;
            rateSizeH = rateSizeW;


            Width = 523 * rateSizeW;
            // Example: a 1280-wide work area gives rateSizeW 0.667, Width 348.7 and Height 348.7 ×
            // 63/523 ≈ 42.
            Height = Width * RatioSize;

            tx.FontSize = 18 * rateSizeW;

            // Clip width is 5.23 × progress × scale, so a progress of 100 at scale 1 spans all 523
            // units of the control's width.
            Bar.Clip = new RectangleGeometry(new Rect(0, 0, 5.23 * lastProgressValue * rateSizeW, 60 * rateSizeH));
            // The moving rectangle is twice the control width, so shifting its margin by one
            // control width still leaves it covering the control.
            rectProgressBar.Width = 1046 * rateSizeW;
            rectProgressBar.Height = 60 * rateSizeH;
        }

        /// <summary>
        /// 刷新UI大小
        /// </summary>
        private void RefreshUI()
        {
            double oldRateSizeW = rateSizeW;
            double RatioSize = 63.0 / 523;
            rateSizeW = SystemParameters.WorkArea.Width / 1920;
            rateSizeH = rateSizeW;

            Width = 523 * rateSizeW;
            Height = Width * RatioSize;

            tx.FontSize = 18 * rateSizeW;

            Bar.Clip = new RectangleGeometry(new Rect(0, 0, 5.23 * lastProgressValue * rateSizeW, 60 * rateSizeH));
            rectProgressBar.Width = 1046 * rateSizeW;
            rectProgressBar.Height = 60 * rateSizeH;

            // The animation's start margin bakes in the old scale, so it is rebuilt when the scale
            // changes after loading.
            if (isLoaded && oldRateSizeW != rateSizeW)
                ApplyAnimation();
        }

        private void Ps_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Values at or below 4 are raised to min_progressValue, so the bar keeps a minimum
            // stub of 20.92 units at scale 1.
            if (e.NewValue > min_progressValue)
            {
                Bar.Clip = new RectangleGeometry(new Rect(0, 0, 5.23 * e.NewValue * rateSizeW, 60 * rateSizeH));
                lastProgressValue = e.NewValue;
            }
            else
            {
                Bar.Clip = new RectangleGeometry(new Rect(0, 0, 5.23 * min_progressValue * rateSizeW, 60 * rateSizeH));
                lastProgressValue = min_progressValue;
            }
        }

        /// <summary>
        /// 套用進度條動畫
        /// </summary>
        private void ApplyAnimation()
        {
            // Slides the rectangle from one control width left back to its home position over 40
            // seconds; BeginAnimation replaces any margin animation already running.
            ThicknessAnimation animation = new ThicknessAnimation(new Thickness(-523 * rateSizeW, 0, 0, 0), new Thickness(0, 0, 0, 0), new Duration(TimeSpan.FromSeconds(40)));
            animation.RepeatBehavior = RepeatBehavior.Forever;
            rectProgressBar.BeginAnimation(MarginProperty, animation);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyAnimation();
            isLoaded = true;
        }
    }
}
