using SyncModel.Client;
using SyncViewModel.Client;
using System;
using System.IO;
using System.Windows;

namespace SyncView.Client
{
    /// <summary>
    /// The client program's Application.
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// Loads the paired server and the sync choices from the data folder beside the metadata,
        /// and shows the work space on this (the UI) thread; on exit the metadata is saved and
        /// released, then the model is saved: a paired client keeps its choices and sync times, a
        /// removed pairing deletes its files, metadata folder and stored MAC address.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"PELRAVEL\DataSync");
            Directory.CreateDirectory(dataFolder);
            ClientModel clientModel = new ClientModel(Path.Combine(dataFolder, "Device.xml"), Path.Combine(dataFolder, "Config.xml"));
            App app = new App();
            WorkSpaceViewModel workSpace = new WorkSpaceViewModel(clientModel);
            app.Exit += (sender, e) =>
            {
                workSpace.SaveMetaData();
                workSpace.Dispose();
                clientModel.SaveBack();
            };
            app.Run(new WorkSpaceView { DataContext = workSpace });
        }
    }
}
