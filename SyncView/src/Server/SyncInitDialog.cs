/*
 * Shows a waiting dialog with a translated Cancel button and message, and a spinning image that
 * runs from window load until close. The window width is 640 units scaled by the work-area width
 * over 1920, and its height keeps a fixed ratio; both are recomputed when user preferences change.
 * Cancel runs the SyncCancelBtn command, then raises OnCancel, then closes the window. OnCancel
 * uses custom accessors that update the handler list with a compare-and-swap loop, so concurrent
 * adds and removes do not overwrite each other.
 */
namespace SyncView.Server
{
    /// <summary>
    ///  SyncInitDialog.xaml 的互動邏輯
    /// </summary>
public partial class SyncInitDialog : System.Windows.Window {
	private System.Windows.Media.Animation.Storyboard imageRotateStoryboard;
	private System.Windows.Controls.Grid gdPanel;
	public delegate void dlg_OnCancel();
	
	private dlg_OnCancel dlg_OnCancelEvent;
	public event dlg_OnCancel OnCancel
	{
		add
		{
			// If another thread changes the field between the read and the CompareExchange,
			// current differs from previous and the loop retries with the newer list.
			dlg_OnCancel previous = this.dlg_OnCancelEvent;
			dlg_OnCancel current= this.dlg_OnCancelEvent;
			do{
				previous= current;
				// When no handler is attached yet, previous is null and Combine returns value
				// itself.
				dlg_OnCancel updated = ((dlg_OnCancel)(System.Delegate.Combine(previous, value)));
				current = System.Threading.Interlocked.CompareExchange<dlg_OnCancel>(
					ref this.dlg_OnCancelEvent, updated, previous);
			}while(current != previous);
		}
		remove{
			dlg_OnCancel previous = this.dlg_OnCancelEvent;
			dlg_OnCancel current = this.dlg_OnCancelEvent;
			do
			{
				previous = current;
				// Removing a handler that was never added returns previous unchanged, so the swap
				// succeeds and the loop ends on its first pass.
				dlg_OnCancel updated = ((dlg_OnCancel)(System.Delegate.Remove(previous, value)));
				current = System.Threading.Interlocked.CompareExchange<dlg_OnCancel>(
					ref this.dlg_OnCancelEvent,
					updated, previous);
			}while(current != previous);
		}
	}
	
	#region CODE: Global Var
	/// <summary>
	/// Work-area width divided by 1920, set in RefreshUI; for example, a 1280-wide work area gives
	/// 0.667.
	/// </summary>
	double rateSizeW = 1.0; 
	double rateSizeH = 1.0;
	#endregion

	#region CODE: UI
	
		#region CODE: UI - Init
		public SyncInitDialog()
		{
			InitializeComponent();
			this.CancelBtn.Content = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Cancle);
			this.MSLine.Text = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.Waiting);
			if (MultiLanguage.DataProvider.isChinesseLanguage)
				this.FontFamily = new System.Windows.Media.FontFamily("Microsoft JhengHei");
			RefreshUI();
			UserPreferenceSubscription.AttachUntilClosed(this, SystemEvents_UserPreferenceChanged);
		}
		// Applied after resizing
		private void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e) {
			try
			{
				// UserPreferenceChanged may arrive off the UI thread, so the resize is marshalled
				// to the dispatcher; any failure is ignored.
				this.Dispatcher.Invoke(delegate ()
				{
					RefreshUI();
				});
			}
			catch (System.Exception) {
			}
			
		}
		// Load default layout settings
		private void RefreshUI() {
			// Height is width times 0.53125: a 1920 work area gives 640 x 340, and a 1280 one
			// gives about 426.7 x 226.7.
			double inrate = 0.53125;
			rateSizeW = System.Windows.SystemParameters.WorkArea.Width / 1920; 
			rateSizeH = rateSizeW;
			this.Width = 640 * rateSizeW;
			this.Height = (this.Width) * inrate;
		}
		private void CancelBtn_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Close comes last, so the command and the OnCancel handlers run while the window is
			// still open.
			this.SyncCancelBtn.Command.Execute(null);
			// With no subscribers the field is null and only the command and Close run.
			if(dlg_OnCancelEvent != null){
				dlg_OnCancelEvent();
			}
			this.Close();
		}
		#endregion		
		private void Grid_Loaded(object sender, System.Windows.RoutedEventArgs e) {
			var grid = sender as System.Windows.Controls.Grid;
			// Sets an inherited font size for TextBlocks under the grid, for example 20 at 1920
			// and 13.3 at 1280; it is set only on load, and RefreshUI does not change it.
			grid.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 20 * rateSizeW);
		}
        
    #endregion
	
	private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
	{
		this.StartAnimation();
	}
	private void Window_Closed(object sender, System.EventArgs e)
	{
		this.StopAnimation();
	}
	
	private void StartAnimation()
	{
		imageRotateStoryboard = new System.Windows.Media.Animation.Storyboard();
		
		// The angle goes from 0 to 360 in 2 seconds, and with RepeatBehavior.Forever this gives
		// one full turn every 2 seconds.
		System.Windows.Media.Animation.DoubleAnimation animation = new System.Windows.Media.Animation.DoubleAnimation(0, 360, 
		                                                       new System.Windows.Duration(
		                                                       new System.TimeSpan(0, 0, 0, 2))
		                                                       );
		
		
		// RotateImg's RenderTransform must be a TransformGroup whose first child is a
		// RotateTransform, or this path cannot resolve.
		System.Windows.Media.Animation.Storyboard.SetTargetProperty(
			animation, 
			new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(RotateTransform.Angle)")
		);
		
		imageRotateStoryboard.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
		imageRotateStoryboard.Children.Add(animation);
		
		// The storyboard must be controllable (true) so that Remove in StopAnimation can stop it.
		// SnapshotAndReplace replaces any rotation already running.
		this.RotateImg.BeginStoryboard(imageRotateStoryboard, System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace, true);
	}
	
	private void StopAnimation()
	{
		// The null check makes StopAnimation a no-op if the animation never started or was already
		// stopped.
		if (imageRotateStoryboard != null) {
			imageRotateStoryboard.Remove(this.RotateImg);
		}
		// Cleared so a later StartAnimation builds a new storyboard.
		imageRotateStoryboard = null;
	}
}
}
