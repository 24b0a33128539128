/*
 * Hosts the server window's content. It first shows an InitViewModel while per-group sync metadata
 * loads, then swaps in a MainPageViewModel and starts the server network. A dictionary from group
 * name to SyMetaData is shared with the main page: it is queried on demand, grows when a match
 * completes and shrinks when a group is deleted. Network events drive the rest. An auth answer in
 * the Idle state starts PIN matching, and configuration and ready events in the Sync state set
 * item flags, send FTP credentials and sync knowledge, and hook device events to the sync task
 * view model.
 */
using SyncModel.Server;
using SyncNetWork;
using SyncNetWork.Server;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using SyncModel;
using SyncMetaData;
using SyncLauncherLibrary;
using System.Runtime.InteropServices;

namespace SyncViewModel.Server
{
    /// <summary>
    /// Built on the thread whose Dispatcher is later used to marshal workspace swaps that complete
    /// on other threads.
    /// </summary>
    public class WorkSpaceViewModel : ViewModelBase
    {
        /// <summary>
        /// Parameterless callback type, used only to pass showMainPageViewModel and
        /// ShowExistMainPageViewModel to Dispatcher.Invoke.
        /// </summary>
        public delegate void InitFinish();
        private readonly SyncModel.Server.ServerModel _serverModel;
        private ObservableCollection<ViewModelBase> _workspaces;
        /// <summary>
        /// Maps group name to its loaded metadata; it stays null until ivm_BindingCompleted stores
        /// the InitViewModel result.
        /// </summary>
        private Dictionary<string, SyMetaData> MetaDataGroup;
        private MainPageViewModel mainPageViewModel;

        /// <summary>
        /// The thread that ran the constructor. Dispatcher.FromThread looks up its dispatcher and
        /// returns null if that thread has none.
        /// </summary>
        private Thread thread;
        /// <summary>
        /// Static, so one server instance is shared by all WorkSpaceViewModel objects, and a later
        /// constructor call replaces it.
        /// </summary>
        public static ServerNetWork serverNetWork;

        private InitFinish initFinish;
        /// <summary>
        /// Serializes SaveMetaData, so two concurrent calls never save the groups at the same time.
        /// </summary>
        private object LockSaveObj = new object();

        public WorkSpaceViewModel(SyncModel.Server.ServerModel sm)
        {
            this._serverModel = sm;
            // Captured before any asynchronous work starts, so later callbacks can get back to
            // this thread.
            this.thread = Thread.CurrentThread;
            // Starts metadata loading before the network object exists; the server is only started
            // once loading completes and showMainPageViewModel runs.
            this.showInitViewModel();

            // The server GUID is persisted, so clients see the same identity across runs. When the
            // setting is empty, as on a first run, a new GUID is generated and saved.
            string serverID = SettingHelper.GetServerID();

            if (string.IsNullOrEmpty(serverID))
            {
                serverID = Guid.NewGuid().ToString();
                SettingHelper.SetServerID(serverID);
            }

            Console.WriteLine("Server GUID : " + serverID);

            // Guid.Parse throws FormatException if the stored setting is not a valid GUID.
            serverNetWork = new ServerNetWork(Guid.Parse(serverID), (byte)PlatformType.DoNetServer, 0);
            serverNetWork.serverName = SystemInfoProvider.GetComputerSystemName();
            // Handlers are attached here, but Start is only called in showMainPageViewModel, after
            // mainPageViewModel (which the handlers read) has been created.
            serverNetWork.OnCheckPairedClient += new ServerNetWork.dlg_CheckServerPaired(CheckPairedClient);
            serverNetWork.ReceiveAnswerEvent += new EventHandler<AuthEventArgs>(serverNetWork_ReceiveAnswerEvent);
            serverNetWork.RecieveClientConfEvent += new EventHandler<RecieveSyncRequestEventArgs>(serverNetWork_RecieveClientConfEvent);
            serverNetWork.RecieveClientStateEvent += new EventHandler<MachineStateEventArgs>(serverNetWork_RecieveClientStateEvent);
        }

       


        #region Properties

        /// <summary>
        /// Gets the collection of view models that compose the window.
        /// </summary>
        public ObservableCollection<ViewModelBase> Workspaces
        {
            get
            {
                // Created lazily so that showInitViewModel, called from the constructor, can clear
                // and fill it.
                if (this._workspaces == null)
                {
                    this._workspaces = new ObservableCollection<ViewModelBase>();
                }

                return this._workspaces;
            }
        }

        #endregion


        #region Methods

        /// <summary>
        /// Restarts the server network; any exception is swallowed and the caller gets no signal.
        /// </summary>
        public void NotifyClient()
        {
            try
            {
                WorkSpaceViewModel.serverNetWork.Restart();
            }
            catch { }
        }

        /// <summary>
        /// Disposes each group's metadata. Exceptions are swallowed, so a failure ends the loop
        /// without being reported.
        /// </summary>
        public void Dispose()
        {
            try
            {

                foreach (KeyValuePair<string, SyMetaData> pair in this.MetaDataGroup)
                {
                    pair.Value.Dispose();
                }
            }
            catch { }
        }

        /// <summary>
        /// Saves each group's metadata while holding LockSaveObj, and a group that throws is
        /// skipped so the others still get saved. MetaDataGroup must already have been set by
        /// ivm_BindingCompleted.
        /// </summary>
        public void SaveMetaData()
        {
            bool lockTaken = false;

            try
            {
                // With the ref lockTaken overload, Exit in the finally block runs only if Enter
                // actually acquired the lock.
                Monitor.Enter(LockSaveObj, ref lockTaken);

                foreach (KeyValuePair<string, SyMetaData> pair in this.MetaDataGroup)
                {
                    try
                    {
                        pair.Value.SaveMetaData();
                    }
                    catch { }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(LockSaveObj);
                }
            }
        }
        #endregion

        // Method load when workspace constructor
        #region Core Operation

        /// <summary>
        /// Core method to show InitViewModel
        /// </summary>
        private void showInitViewModel()
        {
            // Clearing first leaves the InitViewModel at index 0, which ivm_BindingCompleted
            // relies on.
            this.Workspaces.Clear();

            InitViewModel ivm = new InitViewModel();
            // Subscribed before BindingMetaData starts, so a fast completion is not missed.
            ivm.BindingCompleted += new EventHandler<RunWorkerCompletedEventArgs>(this.ivm_BindingCompleted);

            this.Workspaces.Add(ivm);
            ivm.BindingMetaData(this._serverModel);
        }



        /// <summary>
        /// MetaData is prepared, store MetaData to dictionary and show MainWindow
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ivm_BindingCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Because of the as cast, a Result of any other type leaves MetaDataGroup null.
            this.MetaDataGroup = e.Result as Dictionary<string, SyMetaData>;
            // The InitViewModel sits at index 0 because showInitViewModel cleared the collection
            // before adding it.
            InitViewModel ivm = this.Workspaces.ToArray()[0] as InitViewModel;
            // Removing a newly built delegate works because delegates compare equal by target and
            // method, so the handler is detached from the view model.
            ivm.BindingCompleted -= new EventHandler<RunWorkerCompletedEventArgs>(this.ivm_BindingCompleted);

            this.initFinish = new InitFinish(this.showMainPageViewModel);
            // Invoke runs showMainPageViewModel synchronously on the constructing thread, because
            // the workspace collection is changed there.
            Dispatcher.FromThread(thread).Invoke(this.initFinish, null);
        }



        #endregion


        #region Interface Event Handler

        /// <summary>
        /// Replaces the loading view with a new MainPageViewModel and wires its five events back to
        /// this object. Only then does it start the server, so network callbacks find
        /// mainPageViewModel set.
        /// </summary>
        private void showMainPageViewModel()
        {
            this.Workspaces.Clear();

            this.mainPageViewModel = new MainPageViewModel(this._serverModel);
            this.mainPageViewModel.MatchCompleteEvent += new EventHandler(this.mainPageViewModel_MatchCompleteEvent);
            this.mainPageViewModel.groupDeleted += new EventHandler<GroupEventArgs>(this.mainPageViewModel_groupDeleted);
            this.mainPageViewModel.OnTryGetMetaData += new MainPageViewModel.dlg_TryGetMetaData(this.mainPageViewModel_OnTryGetMetaData);
            this.mainPageViewModel.OnPrepareMetaDataStart += new MainPageViewModel.dlg_OnPrepareMetaDataStart(mainPageViewModel_OnPrepareMetaDataStart);
            this.mainPageViewModel.OnPrepareMetaDataEnd += new MainPageViewModel.dlg_OnPrepareMetaDataEnd(mainPageViewModel_OnPrepareMetaDataEnd);

            this.Workspaces.Add(this.mainPageViewModel);

            WorkSpaceViewModel.serverNetWork.Start();
        }

        /// <summary>
        /// Puts the existing main page back once metadata preparation has ended; exceptions are
        /// swallowed.
        /// </summary>
        private void ShowExistMainPageViewModel()
        {
            try{
            this.Workspaces.Clear();
            this.Workspaces.Add(this.mainPageViewModel);}
            catch
            { }
        }

        /// <summary>
        /// Ignored until the main page exists. Otherwise the swap back to the main page is
        /// marshalled onto the constructing thread.
        /// </summary>
        private void mainPageViewModel_OnPrepareMetaDataEnd()
        {
            if (this.mainPageViewModel == null)
            {
                return;
            }

            Dispatcher.FromThread(thread).Invoke(new InitFinish(ShowExistMainPageViewModel), null);
        }

        /// <summary>
        /// Shows the supplied loading view in place of the main page while metadata is prepared,
        /// and ignores null. Unlike the end handler, it does not go through the Dispatcher.
        /// </summary>
        private void mainPageViewModel_OnPrepareMetaDataStart(InitViewModel initViewModel)
        {
            if (initViewModel == null)
            {
                return;
            }

            try
            {
                this.Workspaces.Clear();
                this.Workspaces.Add(initViewModel);
            }
            catch
            { }

        }

        /// <summary>
        /// Lookup used by the main page. The metadata is null when loading has not finished or the
        /// group name is not in the dictionary.
        /// </summary>
        private void mainPageViewModel_OnTryGetMetaData(string groupName, out SyMetaData metadata)
        {
            metadata = null;

            if (this.MetaDataGroup != null)
            {
                this.MetaDataGroup.TryGetValue(groupName, out metadata);
            }
        }

        /// <summary>
        /// Releases a deleted group's metadata by clearing its data source, disposing it, then
        /// removing the entry. Names not in the dictionary are ignored.
        /// </summary>
        private void mainPageViewModel_groupDeleted(object sender, GroupEventArgs e)
        {
            if (this.MetaDataGroup.Keys.Contains(e.Group.GroupName))
            {
                this.MetaDataGroup[e.Group.GroupName].ClearDataSource();
                this.MetaDataGroup[e.Group.GroupName].Dispose();
                this.MetaDataGroup.Remove(e.Group.GroupName);
            }
        }


        /// <summary>
        /// Registers the metadata of a newly matched group and then persists the server's groups.
        /// The sender is cast to SyMetaData, and an existing entry with the same group name is kept
        /// rather than replaced.
        /// </summary>
        private void mainPageViewModel_MatchCompleteEvent(object sender, EventArgs e)
        {
            SyMetaData metaData = sender as SyMetaData;

            // key is GroupName , value is SyMetaData
            // determine whether there's common element in MetaDataGroup (Key which is GroupName)
            if (this.MetaDataGroup.Keys.Contains(metaData.GroupName) == false)
            {
                // Case : Add MetaData to Exist Group
                this.MetaDataGroup.Add(metaData.GroupName, metaData);            
            }

            // Groups are saved even when the metadata was already registered.
            if (this._serverModel != null)
            {
                this._serverModel.SaveGroup();
            }
        }
        #endregion


        /// <summary>
        /// Handles a client's pairing request. Only an Idle server whose request is not flagged
        /// IsServerPaired goes on to matching; every other case sends SERVER_SYNCSPACE_BUSED with
        /// the text Busy.
        /// </summary>
        private void serverNetWork_ReceiveAnswerEvent(object sender, AuthEventArgs e)
        // if client is not online and not finish mathing pin code
        {
            if (this.mainPageViewModel.CurSyncServerState == SyncState.Idle)
            {
                // browse other client device and server device is match with client
                if (e.IsServerPaired)
                {
                    serverNetWork.SendErrorMessage(e.AuthGuid, (ushort)ErrorMessageGroup.SERVER_SYNCSPACE_BUSED, "Busy");
                    return;
                }

                // VersionNumber is cast directly to PlatformType to choose the device kind, and
                // MachineType is stored in its string form.
                SyncDevice pairingDevice = SyncDevice.CreateDevice(e.AuthGuid, (PlatformType)e.VersionNumber);
                pairingDevice.MachineName = e.MachineType.ToString();
                pairingDevice.ComputerName = e.ComputerName;

                // The pin is created before the match state changes, so the pin screen and the
                // message sent below carry the same value.
                this.mainPageViewModel.matchViewModel.CreatePinCode();
                this.mainPageViewModel.matchViewModel.syncDevice = pairingDevice;
                this.mainPageViewModel.matchViewModel.CurMatchState = ServerMatchState.InputPinCode;
                pairingDevice.IsOnline = true;

                // Posts a command to the application window so it enters the sync wizard.
                MsgSender.PostMsgToWindow(ApplicationModel.ApplicationName, (int)MsgSender.CmdType.EnterSyncWizard, 0);

                this.mainPageViewModel.IsSomeClientOnline = true;
                // matchViewModel_cancelEvent removes this subscription itself when a match is
                // cancelled.
                this.mainPageViewModel.matchViewModel.cancelEvent += new EventHandler(matchViewModel_cancelEvent);
                // Setting Match before the pin is sent means a later request finds the state
                // non-Idle and is told Busy.
                this.mainPageViewModel.CurSyncServerState = SyncState.Match;
                serverNetWork.SendPinCode(e.AuthGuid, this.mainPageViewModel.matchViewModel.PinCode);
            }
            else
            {
                serverNetWork.SendErrorMessage(e.AuthGuid, (ushort)ErrorMessageGroup.SERVER_SYNCSPACE_BUSED, "Busy");
            }
        }

        /// <summary>
        /// Handles a client's sync configuration during Sync. It copies the seven item flags onto
        /// the matching task device, sends FTP credentials, then sends sync knowledge if metadata
        /// exists for the task's group. Unknown GUIDs and other states are ignored.
        /// </summary>
        private void serverNetWork_RecieveClientConfEvent(object sender, RecieveSyncRequestEventArgs e)
        {
            Console.WriteLine("Recieve C41 : " + e.guid + e.IsContactSync);

            if (this.mainPageViewModel.CurSyncServerState == SyncState.Sync)
            {
                SyncTaskDevice syDevice = this.mainPageViewModel.syncTaskViewModel.getSyncTaskDeviceByGUID(e.guid);

                if (syDevice != null)
                {
                    syDevice.IsContactSync = e.IsContactSync;
                    syDevice.IsCalendarSync = e.IsCalendarSync;
                    syDevice.IsMyFavoriteSync = e.IsMyFavoriteSync;
                    syDevice.IsMusicSync = e.IsMusicSync;
                    syDevice.IsPhotoSync = e.IsPhotoSync;
                    syDevice.IsVideoSync = e.IsVideoSync;
                    syDevice.IsSyncFolderSync = e.IsSyncFolderSync;

                    Console.WriteLine("send s31");
                    // Credentials are sent before sync knowledge.
                    this.sendFTPAccountPassword(e.guid);
                    SyMetaData syMetaData;
                    this.MetaDataGroup.TryGetValue(this.mainPageViewModel.syncTaskViewModel.SyGroup.GroupName, out syMetaData);

                    if (syMetaData != null)
                    {
                        this.mainPageViewModel.syncTaskViewModel.LocalSyncMetaData = syMetaData;
                        this.mainPageViewModel.syncTaskViewModel.SendSyncKnowledge(e.guid);
                    }     
                }
            }


        }

        /// <summary>
        /// Handles a client's ready state during Sync. A client that is not ready sets the server
        /// back to Idle, yet its device's metadata and events are still processed below.
        /// </summary>
        private void serverNetWork_RecieveClientStateEvent(object sender, MachineStateEventArgs e)
        {
            if (this.mainPageViewModel.CurSyncServerState == SyncState.Sync)
            {
                this.mainPageViewModel.CurSyncServerState = e.IsReady ? SyncState.Sync : SyncState.Idle;

                SyncTaskDevice syDevice = this.mainPageViewModel.syncTaskViewModel.getSyncTaskDeviceByGUID(e.guid);

                if (syDevice != null)
                {
                    SyMetaData syMetaData;
                    this.MetaDataGroup.TryGetValue(this.mainPageViewModel.syncTaskViewModel.SyGroup.GroupName, out syMetaData);

                    if (syMetaData != null)
                    {
                        this.mainPageViewModel.syncTaskViewModel.LocalSyncMetaData = syMetaData;
                        // If the local data source collection cannot be built, the method returns
                        // before the FTP server starts and before any device events are hooked.
                        if (!this.mainPageViewModel.syncTaskViewModel.CreateLocalDataSourceCol(e.guid))
                            return;
                        // Unlike sendFTPAccountPassword, this path also calls FTPStart before the
                        // credentials go out.
                        this.CreateFTPWithAccountPassword();

                        serverNetWork.SendFtpAccountAndPW(e.guid);
                    }

                    // Each handler is removed before it is added, so repeated ready events leave
                    // one subscription per event. This block runs even when no metadata was found.
                    syDevice.recieveSourceUpdateTableCountEvent -= new EventHandler(this.mainPageViewModel.syncTaskViewModel.RecieveSourceUpdateTableCountEventHandler);
                    syDevice.recieveSourceUpdateTableCountEvent += new EventHandler(this.mainPageViewModel.syncTaskViewModel.RecieveSourceUpdateTableCountEventHandler);
                    syDevice.updateMergeEntryEvent -= new EventHandler<UpdateMergeEntryEventArgs>(this.mainPageViewModel.syncTaskViewModel.RecieveUpdateMergeEntryEventHandler);
                    syDevice.updateMergeEntryEvent += new EventHandler<UpdateMergeEntryEventArgs>(this.mainPageViewModel.syncTaskViewModel.RecieveUpdateMergeEntryEventHandler);
                    syDevice.remoteDeleteFileRequest -= new EventHandler<UpdateMergeEntryEventArgs>(this.mainPageViewModel.syncTaskViewModel.RecieveRemoteDeleteFileRequestEventHandler);
                    syDevice.remoteDeleteFileRequest += new EventHandler<UpdateMergeEntryEventArgs>(this.mainPageViewModel.syncTaskViewModel.RecieveRemoteDeleteFileRequestEventHandler);
                    syDevice.remoteUploadFileRequest -= new EventHandler<UpdateMergeEntryEventArgs>(this.mainPageViewModel.syncTaskViewModel.RecieveRemoteUploadFileRequestEventHandler);
                    syDevice.remoteUploadFileRequest += new EventHandler<UpdateMergeEntryEventArgs>(this.mainPageViewModel.syncTaskViewModel.RecieveRemoteUploadFileRequestEventHandler);

                }
            }
        }

        /// <summary>
        /// Maps each item type to the folder served for it: contacts and calendar under the shared
        /// documents folder, favorites from the user's Favorites folder, and music, pictures, video
        /// and documents from the current group's paths. It then builds and starts the FTP server.
        /// </summary>
        private void CreateFTPWithAccountPassword()
        {
            Dictionary<object, string> dic = new Dictionary<object, string>();

            string localAppPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments);
            string contactPath = Path.Combine(localAppPath, "PELRAVEL//DataSync//Contact");
            string calendarPath = Path.Combine(localAppPath, "PELRAVEL//DataSync//Calendar");

            // Every key is a distinct SyncTaskItem value, so Dictionary.Add never meets a
            // duplicate.
            dic.Add(SyncTaskItem.Contact, contactPath);
            dic.Add(SyncTaskItem.Calendar, calendarPath);

            string myFavoritePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Favorites);
            dic.Add(SyncTaskItem.MyFavorite, myFavoritePath);

            dic.Add(SyncTaskItem.Music, this.mainPageViewModel.CurGroupViewModel.syncGroup.MusicPath);
            dic.Add(SyncTaskItem.Picture, this.mainPageViewModel.CurGroupViewModel.syncGroup.PhotoPath);
            dic.Add(SyncTaskItem.Video, this.mainPageViewModel.CurGroupViewModel.syncGroup.VideoPath);
            dic.Add(SyncTaskItem.Document, this.mainPageViewModel.CurGroupViewModel.syncGroup.SyncFolderPath);

            serverNetWork.CreateFtp(dic);

            serverNetWork.FTPStart();

        }

        /// <summary>
        /// Builds the same item-to-folder map as CreateFTPWithAccountPassword and sends the FTP
        /// account to client g, but does not call FTPStart.
        /// </summary>
        private void sendFTPAccountPassword(Guid g)
        {
            Dictionary<object, string> dic = new Dictionary<object, string>();

            string localAppPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments);
            string contactPath = Path.Combine(localAppPath, "PELRAVEL//DataSync//Contact");
            string calendarPath = Path.Combine(localAppPath, "PELRAVEL//DataSync//Calendar");

            dic.Add(SyncTaskItem.Contact, contactPath);
            dic.Add(SyncTaskItem.Calendar, calendarPath);

            string myFavoritePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Favorites);
            dic.Add(SyncTaskItem.MyFavorite, myFavoritePath);

            dic.Add(SyncTaskItem.Music, this.mainPageViewModel.CurGroupViewModel.syncGroup.MusicPath);
            dic.Add(SyncTaskItem.Picture, this.mainPageViewModel.CurGroupViewModel.syncGroup.PhotoPath);
            dic.Add(SyncTaskItem.Video, this.mainPageViewModel.CurGroupViewModel.syncGroup.VideoPath);
            dic.Add(SyncTaskItem.Document, this.mainPageViewModel.CurGroupViewModel.syncGroup.SyncFolderPath);

            serverNetWork.CreateFtp(dic);
            serverNetWork.SendFtpAccountAndPW(g);
            return;
        }

        /// <summary>
        /// A cancel is honoured only during Match. In any other state the handler stays subscribed
        /// and the state is unchanged.
        /// </summary>
        private void matchViewModel_cancelEvent(object sender, EventArgs e)  // Timer : command reset state matching to wait connect state
        {
            if (this.mainPageViewModel.CurSyncServerState == SyncState.Match)
            {
                this.mainPageViewModel.matchViewModel.cancelEvent -= new EventHandler(matchViewModel_cancelEvent);
                this.mainPageViewModel.CurSyncServerState = SyncState.Idle;
            }
        }
        /// <summary>
        /// Callback the network uses to ask about a client. It returns false when there is no
        /// current group or that group has no devices.
        /// </summary>
        private bool CheckPairedClient(Guid clientGuid)
        {
            if (this.mainPageViewModel.CurGroupViewModel != null)
            {
                if (this.mainPageViewModel.CurGroupViewModel.Devices != null)
                {
                    if (this.mainPageViewModel.CurGroupViewModel.Devices.Count > 0)
                    {
                        foreach (DeviceViewModel deviceViewModel in this.mainPageViewModel.CurGroupViewModel.Devices)
                        {
                            if (deviceViewModel.syncDevice.DeviceGUID != clientGuid)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

    }
}
