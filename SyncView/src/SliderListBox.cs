/*
 * Adds drag scrolling with inertia and an end bounce to a list control by driving the first
 * ScrollViewer found in its visual tree. While the left button is held, each move sets the offset
 * from the drag anchor, adds same-direction movement into _distance, and records the time of fast
 * steps in _lastRender. On release or leave, a recent fast drag starts animationTimer, which keeps
 * scrolling by a shrinking _distance. If a step would reach an end, EnableWallAnimation hands over
 * to wallTimer, whose bounce swings between the end and a shrinking gap from it. A press stops
 * both timers, and the wheel scrolls by its raw delta.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SyncView
{
  public class SliderListBox
  {
    /// <summary>
    /// Signed drag speed: the summed pointer movement in the current direction, positive when the
    /// pointer moves down, which lowers the offset. The inertia step subtracts it from the offset,
    /// and wallTimer reuses it as the bounce gap.
    /// </summary>
    public double _distance;
    private Point _mouseDownPoint;
    private Point _mousePrevPoint;
    private double _scrollerInitialOffsetY;
    private bool _isDragStart;
    private ScrollViewer _currentScroller;
    private FrameworkElement _currentListBox;
    private DispatcherTimer animationTimer;
    private DispatcherTimer wallTimer;
    /// <summary>
    /// Flips on every wall tick; when true the tick moves _distance away from the end, when false
    /// it returns to the end.
    /// </summary>
    private bool _isFirst;
    /// <summary>
    /// Direction of the last nonzero move step; a change of direction restarts _distance from that
    /// step.
    /// </summary>
    private bool _isScrollToTop = true;
    /// <summary>
    /// Which end the running bounce belongs to, as set by EnableWallAnimation.
    /// </summary>
    private bool _topWall = true;

    /// <summary>
    /// Time of the last move step longer than 5 units; release starts inertia only if this is under
    /// 90 ms old.
    /// </summary>
    private DateTime _lastRender;

    /// <summary>
    /// The press, move and release handlers are hooked here only when attachDragHandlers is true.
    /// Otherwise the caller must route them. Leave and wheel are hooked whenever a ScrollViewer exists.
    /// </summary>
    public SliderListBox(FrameworkElement listbox, bool attachDragHandlers)
    {
      _currentListBox = listbox;

      // Both timers run on the dispatcher, like the mouse handlers, so they share these fields
      // without locking.
      this.animationTimer = new DispatcherTimer();
      this.animationTimer.Tick += new EventHandler(this.animationTimer_Tick);
      this.animationTimer.Interval = TimeSpan.Parse("0:0:0.1"); // 0.1초 간격으로 Timer를 실행시킵니다.

      this.wallTimer = new DispatcherTimer();
      this.wallTimer.Tick += new EventHandler(this.wallTimer_Tick);
      this.wallTimer.Interval = TimeSpan.Parse("0:0:0.1"); // 0.1초 간격으로 Timer를 실행시킵니다.

      // The search sees only the visual tree as built at this moment; when no ScrollViewer is
      // found, no handler is hooked.
      this._currentScroller = FindVisualChild<ScrollViewer>(listbox);
      if (_currentScroller != null)
      {
        this._currentScroller.MouseLeave += OnMouseLeave;
        this._currentScroller.PreviewMouseWheel += OnPreviewMouseWheel;
      }
      if (attachDragHandlers && _currentScroller != null)
      {
        this._currentScroller.PreviewMouseLeftButtonDown += ScrollViewerOnPreviewMouseLeftButtonDown;
        this._currentScroller.PreviewMouseMove += ScrollViewerOnPreviewMouseMove;
        this._currentScroller.PreviewMouseLeftButtonUp += ScrollViewerOnPreviewMouseLeftButtonUp;
      }
    }

    /// <summary>
    /// Depth-first search of the children of obj, not obj itself, returning the first match in
    /// visit order, or null if none.
    /// </summary>
    private childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
    {
      for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(obj); i++)
      {
        DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(obj, i);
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

    public void ScrollViewerOnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      System.Console.WriteLine("MouseDown on ListBox");
      if (this.animationTimer.IsEnabled)
      {
        this.animationTimer.Stop();
      }
      if (this.wallTimer.IsEnabled)
      {
        this.wallTimer.Stop();
        this._isFirst = false;
      }
      // The anchor is taken on the first move with the button down, not here, so a press without
      // movement never starts a drag.
      this._isDragStart = false;
    }

    public void ScrollViewerOnPreviewMouseMove(object sender, MouseEventArgs e)
    {
      if (e.LeftButton == MouseButtonState.Pressed)
      {
        var currentPoint = Mouse.GetPosition(_currentListBox);

        if (!this._isDragStart)
        {
          // Anchor the drag to the current pointer and offset, and restart the speed from zero.
          this._isDragStart = true;
          this._scrollerInitialOffsetY = _currentScroller.VerticalOffset;
          this._mouseDownPoint = Mouse.GetPosition(_currentListBox);
          this._mousePrevPoint = Mouse.GetPosition(_currentListBox);
          this._distance = 0;
          this._currentListBox.Cursor = System.Windows.Input.Cursors.Hand;
        }

        // Pointer moved up gives a positive diffY and a larger offset, so content follows the
        // pointer.
        var diffY = this._mouseDownPoint.Y - currentPoint.Y;

        // At the top while pulling down, or at the bottom while pushing up, re-anchor instead of
        // scrolling. Reversing then responds at once, without first undoing the pull past the end.
        if (this._currentScroller.ScrollableHeight > 0 &&        
            ((this._currentScroller.VerticalOffset == 0 && diffY < 0) ||
            (this._currentScroller.VerticalOffset == this._currentScroller.ScrollableHeight && diffY > 0)))
        {          
          this._scrollerInitialOffsetY = this._currentScroller.VerticalOffset;
          this._mouseDownPoint = Mouse.GetPosition(_currentListBox);
        }
        else
        {
          this._currentScroller.ScrollToVerticalOffset(this._scrollerInitialOffsetY + diffY);
        }

        // Movement since the previous event, not since the anchor; this feeds the speed. Example:
        // steps +3 then +4 give _distance 7, and a following -2 resets it to -2.
        var distance = currentPoint.Y - this._mousePrevPoint.Y;

        if (distance != 0)
        {
          var toTop = distance > 0;
          if (this._isScrollToTop != toTop)
          {
            this._isScrollToTop = toTop;
            _distance = distance;
          }
          else
          {
            this._distance += distance;
          }
        }

        // Only a step of more than 5 units counts as fast, so a drag that slows before release
        // gets no inertia.
        if (System.Math.Abs(distance) > 5)
        {
          this._lastRender = DateTime.Now;
        }
        
        this._mousePrevPoint = currentPoint;
      }
      else
      {
        _currentListBox.Cursor = System.Windows.Input.Cursors.Arrow;
        this._isDragStart = false;
      }
    }

    void animationTimer_Tick(object sender, EventArgs e)
    {
      // Decay first, then scroll by the decayed amount. For example, 40 gives steps of 28, 19.6,
      // 13.7 and so on. The step where it drops below 1 is still applied before the timer stays
      // stopped.
      this._distance = this._distance * 0.7;
      if (System.Math.Abs(this._distance) < 1)
      {
        this.animationTimer.Stop();
      }

      var currentY = this._currentScroller.VerticalOffset - this._distance;
      // If this step would reach or pass an end, EnableWallAnimation pins the offset and starts
      // the bounce instead.
      if (!this.EnableWallAnimation())
      {
        this._currentScroller.ScrollToVerticalOffset(currentY);
      }
    }

    /// <summary>
    /// Each tick halves _distance and flips _isFirst, including the tick that stops. From the top
    /// with 100 and _isFirst false, the offsets are 0, 50, 0, 12.5, 0, 3.125, 0, then a stop at 0
    /// once the gap is 0.78 and then 0.39.
    /// </summary>
    private void  wallTimer_Tick(object sender, EventArgs e)
      {
      if (_topWall == false)
      {
        if (System.Math.Abs(this._distance) < 1)
        {
          this._currentScroller.ScrollToVerticalOffset(_currentScroller.ScrollableHeight);
          this.wallTimer.Stop();
        }
        else if (this._isFirst)
        {
          // _distance is negative here, so this lands that far above the bottom end.
          this._currentScroller.ScrollToVerticalOffset(this._currentScroller.ScrollableHeight + this._distance);
        }
        else
        {
          this._currentScroller.ScrollToVerticalOffset(_currentScroller.ScrollableHeight);
        }
      }
      else
      {
        if (System.Math.Abs(this._distance) < 1)
        {
          this._currentScroller.ScrollToVerticalOffset(0);
          this.wallTimer.Stop();
        }
        else if (this._isFirst)
        {
          this._currentScroller.ScrollToVerticalOffset(this._distance);
        }
        else
        {
          this._currentScroller.ScrollToVerticalOffset(0);
        }
      }

      this._isFirst = !this._isFirst;
      this._distance = this._distance * 0.5;
    }

    /// <summary>
    /// Returns true when the next inertia step would reach or pass an end. It then pins the offset
    /// to that end, stops inertia and starts wallTimer. The starting gap is signed, -100 at the
    /// bottom and 100 at the top, so that adding it to the end position points inward.
    /// </summary>
    private bool EnableWallAnimation()
    {
      var result = false;
      var currentY = this._currentScroller.VerticalOffset - this._distance;

      if (currentY >= this._currentScroller.ScrollableHeight)
      {
        this._currentScroller.ScrollToVerticalOffset(this._currentScroller.ScrollableHeight);
        this.animationTimer.Stop();
        this._distance = -100;
        this._topWall = false;
        this.wallTimer.Start();
        result = true;
      }
      else if (currentY <= 0)
      {
        this._currentScroller.ScrollToVerticalOffset(0);
        this.animationTimer.Stop();
        this._distance = 100;
        this._topWall = true;
        this.wallTimer.Start();
        result = true;
      }
      return result;
    }

    public void ScrollViewerOnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      // Release reuses the leave logic; OnMouseLeave reads neither argument, so the nulls are
      // harmless.
      this.OnMouseLeave(null, null);
    }

    void OnMouseLeave(object sender, MouseEventArgs e)
    {
      // Only an active drag can start inertia; a leave or release without movement just restores
      // the cursor.
      if (this._isDragStart)
      {
        this._isDragStart = false;
        if (System.Math.Abs(this._distance) > 5)
        {
          if (this.animationTimer.IsEnabled)
          {
            this.animationTimer.Stop();
          }
          
          var diff = (DateTime.Now - this._lastRender).TotalMilliseconds;
          // The last fast step must be under 90 ms old, so a pause before letting go cancels the
          // fling.
          if (diff < 90)
          {
            this.animationTimer.Start();
          }
        }
      }      
      this._currentListBox.Cursor = System.Windows.Input.Cursors.Arrow;
    }

    /// <summary>
    /// Offset moves by the raw wheel delta, so one standard notch of 120 scrolls 120 units; the
    /// timers are not touched.
    /// </summary>
    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
      var delta = e.Delta;

      if (delta > 0)
      {
        double offset = _currentScroller.VerticalOffset;
        offset -= (delta) * 1;
        _currentScroller.ScrollToVerticalOffset(offset);
      }
      else
      {
              double offset = _currentScroller.VerticalOffset;
              offset += (Math.Abs(delta)) * 1;
              _currentScroller.ScrollToVerticalOffset(offset);
      }
    }

  }
}
