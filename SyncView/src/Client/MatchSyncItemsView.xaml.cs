/*
 * Lets the user choose a folder for each of four sync categories (music, video, photo, document)
 * and scales its labels and button to the screen's work-area width. Loaded handlers keep
 * references to the TextBlocks and the button, set translated text, and apply font sizes from
 * rateSizeW, with smaller sizes for some languages. A user-preference change recomputes the ratio
 * and reapplies those sizes on the UI thread. The change-path handler shows a folder browser,
 * rejects unsuitable or overlapping folders, and writes the accepted path into the clicked
 * button's grid.
 */
using Microsoft.Win32;
using MultiLanguage;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SyncView.Client
{
	/// <summary>
	/// Interaction logic for MatchSyncItemsView.xaml
	/// </summary>
	public partial class MatchSyncItemsView : UserControl
	{
		#region ClientItems TB

		private TextBlock VideoTbk { get; set; }
		private TextBlock PhotoTbk { get; set; }
		private TextBlock MusicTbk { get; set; }
		private TextBlock SyncFileTbk { get; set; }
		private Button FolderPathChangeBtn { get; set; }
		/// <summary>
		/// Ratio of the current work-area width to 1920, used to scale every font size. For
		/// example, a 1280-wide work area gives about 0.667, so a base size of 20 becomes about
		/// 13.3.
		/// </summary>
		private double rateSizeW = 1;
		#endregion

		#region Path TB
		private TextBlock VideoPathTbk { get; set; }
		private TextBlock PhotoPathTbk { get; set; }
		private TextBlock MusicPathTbk { get; set; }
		private TextBlock SyncFilePathTbk { get; set; }

		#endregion

		public MatchSyncItemsView()
		{
			InitializeComponent();

			if (DataProvider.isChinesseLanguage)
			{
				this.FontFamily = new FontFamily("Microsoft JhengHei");
			}
			// Computed before any Loaded handler runs, so the first sizing pass already uses the
			// real screen width rather than the default of 1.
			rateSizeW = SystemParameters.WorkArea.Width / 1920;

			UserPreferenceSubscription.AttachWhileLoaded(this, SystemEvents_UserPreferenceChanged);
		}

		private void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
		{
			try
			{
				// Invoke runs RefreshUI on this control's dispatcher thread, because the handler
				// may be raised on another thread and the controls can only be touched from their
				// own thread. Any exception from the refresh is swallowed by the empty catch.
				this.Dispatcher.Invoke(() =>
				{
					RefreshUI();
				});
			}
			catch { }
		}

		private void RefreshUI()
		{
			// The ratio is recomputed first because each Refresh method below reads it. Each of
			// those methods returns without change if its control has not been loaded yet.
			rateSizeW = SystemParameters.WorkArea.Width / 1920;

			RefreshVideoTbk();
			RefreshPhotoTbk();
			RefreshMusicTbk();
			RefreshSyncFileTbk();
			RefreshFolder();
		}
		public void IsShowAllChangeBtn(bool isShow)
		{
			// The string "false" matches the templates' Tag trigger literal, which collapses
			// ChangeBtn; "true" leaves it shown.
			string tag = isShow ? "true" : "false";
			MusicCB.Tag = tag;
			PhotoCB.Tag = tag;
			VideoCB.Tag = tag;
			FolderCB.Tag = tag;
		}
		private void ChangePathBtn_Click(object sender, RoutedEventArgs e)
		{
			// e.Source supplies the button whose Tag names the category, while sender (below) is
			// used to find the grid that holds the path text.
			Button btn = e.Source as Button;

			System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
			dialog.ShowNewFolderButton = false;

			// Wrapping the host window's HWND makes the WinForms dialog owned by, and modal to,
			// the WPF window.
			HwndSource hwndSource = PresentationSource.FromVisual(this) as HwndSource;
			System.Windows.Forms.IWin32Window win = new OldWindow(hwndSource.Handle);

			var result = dialog.ShowDialog(win);
			if (result == System.Windows.Forms.DialogResult.OK)
			{
				var button = sender as System.Windows.Controls.Button;
				Grid mainGrid = VisualTreeHelper.GetParent(button) as Grid;

				// These folders are compared by exact string equality, so only the folders
				// themselves are refused, not their subfolders.
				var specialPath = new[]
				{
					System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
					System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
					System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles),
					System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFilesX86),
					System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonPrograms),
					System.Environment.GetFolderPath(System.Environment.SpecialFolder.Favorites),
					System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
					System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86),
					System.Environment.GetFolderPath(System.Environment.SpecialFolder.System),
					System.Environment.GetFolderPath(System.Environment.SpecialFolder.SystemX86),
					System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows),
					System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs),
				};

				// GetLogicalDrives returns roots such as "C:\", so choosing a whole drive is
				// refused, as is any path beginning with a backslash.
				if (Environment.GetLogicalDrives().Contains(dialog.SelectedPath) || specialPath.Contains(dialog.SelectedPath) || dialog.SelectedPath.StartsWith(@"\"))
				{
					CustomerMessageBoxWindow.Show(Application.Current.MainWindow, String.Empty, DataProvider.GetTranslatedStr(DataProvider.QueryData.InvalidPath), MessageBoxButton.OK);
					return;
				}

				if (btn != null)
				{
					var type = btn.Tag.ToString();
					// The folder is refused if it overlaps another category's current folder or if
					// its subdirectories cannot be listed.
					if (CheckPathExist(type, dialog.SelectedPath) || CheckInvalidPath(dialog.SelectedPath))
					{
						CustomerMessageBoxWindow.Show(Application.Current.MainWindow, String.Empty, DataProvider.GetTranslatedStr(DataProvider.QueryData.InvalidPath), MessageBoxButton.OK);
						return;
					}
				}

				// The path TextBlock must stay the fourth child (index 3) of the button's parent
				// grid. Reordering the grid's children would write the path into the wrong
				// element.
				var childTB = VisualTreeHelper.GetChild(mainGrid, 3) as TextBlock;
				childTB.Text = dialog.SelectedPath;

			}
		}

		/// <summary>
		/// Returns true when the path overlaps any other category's folder by plain substring test
		/// in either direction. For example, with Music at "D:\Media", choosing "D:\Media\Video"
		/// for Video fails because the new path contains "D:\Media". Because the test is on
		/// substrings, "D:\Med" would also conflict. The category passed in is skipped, and so is
		/// any category whose path is empty.
		/// </summary>
		private bool CheckPathExist(string type, string path)
		{
			var typeStrArray = new[]
			{
					"Music",
					"Video",
					"Photo",
					"Document"
				};

			foreach (var typeItem in typeStrArray)
			{
				if (typeItem != type)
				{
					var pathStr = GetPathByType(typeItem);
					if (!String.IsNullOrEmpty(pathStr) && (path == pathStr || pathStr.Contains(path) || path.Contains(pathStr)))
						return true;
				}
			}

			return false;
		}
		/// <summary>
		/// Treats a folder as invalid when listing its subdirectories throws for any reason, such
		/// as access being denied or the folder missing.
		/// </summary>
		private bool CheckInvalidPath(string currentDir)
		{
			try
			{
				Directory.GetDirectories(currentDir);
			}
			catch (Exception)
			{
				return true;
			}

			return false;
		}
		/// <summary>
		/// Reads the path TextBlocks assigned by the *FolderPathTb_Loaded handlers. An unknown type
		/// gives an empty string, which CheckPathExist skips.
		/// </summary>
		private string GetPathByType(string type)
		{
			if (type == "Music")
				return MusicPathTbk.Text;
			else if (type == "Video")
				return VideoPathTbk.Text;
			else if (type == "Photo")
				return PhotoPathTbk.Text;
			else if (type == "Document")
				return SyncFilePathTbk.Text;

			return String.Empty;
		}
		private void VideoTbk_Loaded(object sender, RoutedEventArgs e)
		{
			TextBlock tb = sender as TextBlock;
			// The reference is kept so that RefreshUI can resize this label after a preference
			// change.
			VideoTbk = tb;
			tb.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Video);

			RefreshVideoTbk();
		}
		private void RefreshVideoTbk()
		{
			TextBlock currentTbk = VideoTbk;
			if (currentTbk == null) return;
			// The base size is 20 scaled by the ratio. Spanish lowers it to 18, and Dutch and
			// Brazilian Portuguese to 17. For example, at a ratio of 0.75 the sizes are 15, 13.5
			// and 12.75.
			currentTbk.FontSize = 20 * rateSizeW;

			if (DataProvider.CurrentLanguageStr.Equals("es"))
			{
				currentTbk.FontSize = 18 * rateSizeW;
			}
			else if (DataProvider.CurrentLanguageStr.Equals("nl"))
			{
				currentTbk.FontSize = 17 * rateSizeW;
			}
			else if (DataProvider.CurrentLanguageStr.Equals("pt-BR"))
			{
				currentTbk.FontSize = 17 * rateSizeW;
			}
		}
		private void PhotoTbk_Loaded(object sender, RoutedEventArgs e)
		{
			TextBlock tb = sender as TextBlock;
			tb.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Picture);

			PhotoTbk = tb;
			RefreshPhotoTbk();
		}

		private void RefreshPhotoTbk()
		{
			TextBlock currentTbk = PhotoTbk;
			if (currentTbk == null) return;
			currentTbk.FontSize = 20 * rateSizeW;

			if (DataProvider.CurrentLanguageStr.Equals("es"))
			{
				currentTbk.FontSize = 18 * rateSizeW;
			}
			else if (DataProvider.CurrentLanguageStr.Equals("nl"))
			{
				currentTbk.FontSize = 17 * rateSizeW;
			}
			else if (DataProvider.CurrentLanguageStr.Equals("pt-BR"))
			{
				currentTbk.FontSize = 17 * rateSizeW;
			}
		}

		private void MusicTbk_Loaded(object sender, RoutedEventArgs e)
		{
			TextBlock tb = sender as TextBlock;
			MusicTbk = tb;
			tb.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Music);

			RefreshMusicTbk();
		}

		private void RefreshMusicTbk()
		{
			TextBlock currentTbk = MusicTbk;
			if (currentTbk == null) return;
			currentTbk.FontSize = 20 * rateSizeW;

			if (DataProvider.CurrentLanguageStr.Equals("es"))
			{
				currentTbk.FontSize = 18 * rateSizeW;
			}
			else if (DataProvider.CurrentLanguageStr.Equals("nl"))
			{
				currentTbk.FontSize = 17 * rateSizeW;
			}
			else if (DataProvider.CurrentLanguageStr.Equals("pt-BR"))
			{
				currentTbk.FontSize = 17 * rateSizeW;
			}
		}
		private void MyFavoritesTbk_Loaded(object sender, RoutedEventArgs e)
		{
			TextBlock tb = sender as TextBlock;
			tb.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.MyFavorites);
			// This label, like the Contact and Calendar labels, is not stored in a field, so its
			// size is set only once and is not recalculated after a preference change.
			tb.FontSize = 20 * rateSizeW;
		}

		private void ContactTbk_Loaded(object sender, RoutedEventArgs e)
		{
			TextBlock tb = sender as TextBlock;
			tb.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Contact);
			tb.FontSize = 20 * rateSizeW;
		}
		private void CalendarTbk_Loaded(object sender, RoutedEventArgs e)
		{
			TextBlock tb = sender as TextBlock;
			tb.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Calendar);
			tb.FontSize = 20 * rateSizeW;
		}
		private void SyncFileTbk_Loaded(object sender, RoutedEventArgs e)
		{
			TextBlock tb = sender as TextBlock;
			tb.Text = DataProvider.GetTranslatedStr(DataProvider.QueryData.Document);

			SyncFileTbk = tb;
			RefreshSyncFileTbk();
		}
		private void RefreshSyncFileTbk()
		{
			TextBlock currentTbk = SyncFileTbk;
			if (currentTbk == null) return;
			currentTbk.FontSize = 20 * rateSizeW;

			if (DataProvider.CurrentLanguageStr.Equals("es"))
			{
				currentTbk.FontSize = 18 * rateSizeW;
			}
			else if (DataProvider.CurrentLanguageStr.Equals("nl"))
			{
				currentTbk.FontSize = 17 * rateSizeW;
			}
			else if (DataProvider.CurrentLanguageStr.Equals("pt-BR"))
			{
				currentTbk.FontSize = 17 * rateSizeW;
			}

		}
		private void FolderPathChangeBtn_Loaded(object sender, RoutedEventArgs e)
		{
			Button btn = sender as Button;
			btn.Content = DataProvider.GetTranslatedStr(DataProvider.QueryData.Modify);
			FolderPathChangeBtn = btn;
			RefreshFolder();
		}

		/// <summary>
		/// Only the listed languages change the button's font size; any other language keeps the
		/// size from the template. The control's own FontSize is then reset to 20 times the ratio
		/// in every case where the button is loaded.
		/// </summary>
		private void RefreshFolder()
		{
			Button currentBtn = FolderPathChangeBtn;
			if (currentBtn == null) return;

			if (DataProvider.CurrentLanguageStr.Equals("nl"))
			{
				currentBtn.FontSize = 15 * rateSizeW;
			}
			else if (DataProvider.CurrentLanguageStr.Equals("it"))
			{
				currentBtn.FontSize = 15 * rateSizeW;
			}
			else if (DataProvider.CurrentLanguageStr.Equals("pl"))
			{
				currentBtn.FontSize = 13 * rateSizeW;
			}
			else if (DataProvider.CurrentLanguageStr.Equals("cs"))
			{
				currentBtn.FontSize = 14 * rateSizeW;
			}
			else if (DataProvider.CurrentLanguageStr.Equals("ru"))
			{
				currentBtn.FontSize = 14 * rateSizeW;
			}
			else if (DataProvider.CurrentLanguageStr.Equals("es"))
			{
				currentBtn.FontSize = 17 * rateSizeW;
			}
			else if (DataProvider.CurrentLanguageStr.Equals("pt-BR"))
			{
				currentBtn.FontSize = 17 * rateSizeW;
			}

			this.FontSize = 20 * rateSizeW;
		}
		private void FolderCB_Loaded(object sender, RoutedEventArgs e)
		{
			CheckBox cb = sender as CheckBox;

			// Chinese UI text uses the same bold JhengHei face as the control. All other languages
			// use Arial, and both cases use white text.
			if (DataProvider.isChinesseLanguage)
			{
				cb.FontFamily = new FontFamily("Microsoft JhengHei");
				cb.FontWeight = FontWeights.Bold;
				cb.Foreground = System.Windows.Media.Brushes.White;
			}
			else
			{
				cb.FontFamily = new FontFamily("Arial");
				cb.Foreground = System.Windows.Media.Brushes.White;
			}

			// The control-wide FontSize is reset here too, so it follows the current ratio even
			// before the button has loaded.
			this.FontSize = 20 * rateSizeW;
		}

		private void VideoFolderPathTb_Loaded(object sender, RoutedEventArgs e)
		{
			VideoPathTbk = sender as TextBlock;
		}

		private void PhotoFolderPathTb_Loaded(object sender, RoutedEventArgs e)
		{
			PhotoPathTbk = sender as TextBlock;
		}

		private void FolderPathTb_Loaded(object sender, RoutedEventArgs e)
		{
			// This handler's TextBlock is the one GetPathByType returns for "Music".
			MusicPathTbk = sender as TextBlock;
		}

		private void SyncFileFolderPathTb_Loaded(object sender, RoutedEventArgs e)
		{
			SyncFilePathTbk = sender as TextBlock;
		}

		/// <summary>
		/// Adapts a raw window handle to the IWin32Window interface that the WinForms folder dialog
		/// requires for its owner.
		/// </summary>
		private class OldWindow : System.Windows.Forms.IWin32Window
		{
			private IntPtr _handle;

			public OldWindow(IntPtr handle)
			{
				_handle = handle;
			}

			IntPtr System.Windows.Forms.IWin32Window.Handle
			{
				get { return _handle; }
			}
		}
	}
}
