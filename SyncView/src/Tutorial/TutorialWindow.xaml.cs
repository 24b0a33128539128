/*
 * Window that shows one tutorial page at a time in ViewGrid, replacing it whenever ViewController
 * raises OnViewSwitch with a non-null view. Its size follows the work area width against a 1920
 * base and is recomputed on user preference changes for as long as the window is open. Pressing
 * the left button on the window drags it.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;


namespace SyncView.Tutorial
{
  public partial class TutorialWindow : Window
  {
    double rateSizeW = 1.0;
    double rateSizeH = 1.0;

    ViewController VwController = new ViewController();

    public TutorialWindow()
    {
      InitializeComponent();
      Initialize();
      RefreshUI();
      UserPreferenceSubscription.AttachUntilClosed(this, SystemEvents_UserPreferenceChanged);
    }

    /// <summary>
    /// Scales the 1343 base width by work area width / 1920 and keeps a fixed height ratio. A 1920
    /// work area gives 1343 x 740; a 1280 one gives about 895 x 493.
    /// </summary>
    private void RefreshUI()
    {
      double rateH = 0.5510052122114668; //그림 Y/Y
      rateSizeW = SystemParameters.WorkArea.Width / 1920;
      rateSizeH = rateSizeW;
      this.Width = 1343 * rateSizeW;
      this.Height = (this.Width) * rateH;
    }

    private void Initialize()
    {
      VwController.Initialize();
      VwController.OnViewSwitch += VwController_OnViewSwitch;

      UpdateView(VwController.GetInitView());
    }

    /// <summary>
    /// The view must be a UserControl; any failure is ignored, and if it happens after Clear the
    /// grid stays empty.
    /// </summary>
    private void UpdateView(IView view)
    {
      try
      {
        if (this.ViewGrid.Children.Count > 0)
          this.ViewGrid.Children.Clear();
        this.ViewGrid.Children.Add((UserControl)view);
      }
      catch
      {
      }
    }

    void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
      try
      {
        // Dispatcher.Invoke runs the resize on the window's thread in case the event arrives on
        // another.
        this.Dispatcher.Invoke(delegate()
        {
          RefreshUI();
        });
      }
      catch
      {

      }
    }

    void VwController_OnViewSwitch(IView view)
    {
      if (view != null)
        this.UpdateView(view);
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      try
      {
        // DragMove throws InvalidOperationException unless the left button is down; every
        // exception is ignored here.
        this.DragMove();
      }
      catch (InvalidOperationException)
      {
        
      }
      catch (Exception)
      {
      }
    }
    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
      this.Close();
    }
  }
}
