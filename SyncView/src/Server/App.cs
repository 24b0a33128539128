using SyncModel.Server;
using SyncViewModel.Server;
using System;
using System.IO;
using System.Windows;

namespace SyncView.Server
{
    /// <summary>
    /// The server program's Application; the server views reach the main window through
    /// App.Current.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Loads the groups from the data folder beside the metadata, and shows the work space on
        /// this (the UI) thread; on exit the metadata is saved and released, then the groups'
        /// settings (password, policies, sync times) are saved.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"PELRAVEL\DataSync");
            ServerModel serverModel = new ServerModel(Path.Combine(dataFolder, "Group"), Path.Combine(dataFolder, "Config"));
            App app = new App();
            WorkSpaceViewModel workSpace = new WorkSpaceViewModel(serverModel);
            app.Exit += (sender, e) =>
            {
                workSpace.SaveMetaData();
                workSpace.Dispose();
                serverModel.SaveBack();
            };
            app.Run(new WorkSpaceView { DataContext = workSpace });
        }
    }
}
