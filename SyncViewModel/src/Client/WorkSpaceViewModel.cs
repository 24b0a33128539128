/*
 * Drives the client's top-level page flow and reacts to events from one shared client network
 * object. The constructor reuses or creates a stored client GUID, picks a platform type from the
 * enclosure chassis and the manufacturer check, builds the network object and subscribes its
 * events. It then shows the main page for pairing when no server is bound, or the init page
 * otherwise. The init page loads metadata in the background; its completion handler stores the
 * result, copies home paths to the network object and switches to the main page, which starts the
 * network. Network handlers compare the event GUID with the bound server and the main page's sync
 * state, and marshal collection changes to the dispatcher of the thread captured in UIThread.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

using SyncLauncherLibrary;

using SyncMetaData;

using SyncModel;
using SyncModel.Client;

using SyncNetWork;
using SyncNetWork.Client;

namespace SyncViewModel.Client
{
    /// <summary>
    /// This object represents the ViewModel for the application as a whole. 
    /// </summary>
    public class WorkSpaceViewModel : ViewModelBase
    {
        /// <summary>
        /// Settings plus the bound server; a null Server means no pairing yet, which decides the
        /// first page shown, and several handlers below read Server.DeviceGUID.
        /// </summary>
        public ClientModel clientModel { get; set; }
        /// <summary>
        /// Backing list for Workspaces; each show method clears it before adding its page, so it
        /// holds at most one page at a time.
        /// </summary>
        private ObservableCollection<ViewModelBase> _workspaces;

        // for endlessView's ThreadingDispatcher
        public static Thread UIThread = null;

        /// <summary>
        /// Result of the init page's background binding; it stays null until ivm_BindingCompleted
        /// runs, which is why SaveMetaData and Dispose check it.
        /// </summary>
        private SyMetaData metaData;

        /// <summary>
        /// Static, so all instances share one network object; each constructor call replaces it and
        /// attaches that instance's handlers.
        /// </summary>
        public static ClientNetWork clientNetWork;

        private InitFinish initFinish;
        private DelegateOneArgs delegateOneArg;

        public WorkSpaceViewModel(ClientModel cm)
        {
            path = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            fullPath = string.Empty;
            LockSaveObj = new object();
            const short machineType = 1;
            this.clientModel = cm;
            // Captured so handlers raised on other threads can reach this thread's dispatcher
            // through Dispatcher.FromThread, which relies on the constructor running on a thread
            // that has one.
            UIThread = Thread.CurrentThread;

            // The client identity persists across runs: it is read from settings and is only
            // generated and stored when the stored value is missing or empty.
            string clientID = SettingHelper.GetClientID();
            if (string.IsNullOrEmpty(clientID))
            {
                clientID = Guid.NewGuid().ToString();
                SettingHelper.SetClientID(clientID);
            }
            Console.WriteLine("Server GUID : " + clientID);
            ChassisTypes types = SystemInfoProvider.GetSystemEnclosureChassisTypes();
            // The first reported chassis type picks the platform, using a separate table when the
            // manufacturer check passes; any other chassis keeps NotebookPBDui. For example a
            // Notebook chassis becomes NotebookTouch when CheckBiosInfo is true and NotebookPBD
            // when it is false.
            PlatformType platformType = PlatformType.NotebookPBDui;
            if (SystemInfoProvider.CheckBiosInfo())
            {
                switch (types)
                {
                    case ChassisTypes.Desktop: platformType = PlatformType.NotebookPBDui; break;
                    case ChassisTypes.Notebook: platformType = PlatformType.NotebookTouch; break;
                    case ChassisTypes.Portable: platformType = PlatformType.AIOTouch; break;
                    case ChassisTypes.All_in_one: platformType = PlatformType.AIOTouchDuo; break;
                    default: break;
                }
            }
            else
            {
                switch (types)
                {
                    case ChassisTypes.Desktop: platformType = PlatformType.NotebookPBDui; break;
                    case ChassisTypes.Notebook: platformType = PlatformType.NotebookPBD; break;
                    case ChassisTypes.Portable: platformType = PlatformType.Notebook; break;
                    case ChassisTypes.All_in_one: platformType = PlatformType.NotebookPBDuiNoWIFI; break;
                    default: break;
                }
            }

            // The platform goes out as a byte, so the cast keeps only its low byte; Guid.Parse
            // throws if the stored ID is not a GUID.
            clientNetWork = new ClientNetWork(Guid.Parse(clientID), (byte)platformType, machineType);
            // to come here when got auth response from server.
            clientNetWork.ReceiveQuestion += new EventHandler<AuthEventArgs>(clientNetWork_ReceiveQuestion);

            // to come here when got time out at AM expecting reply.
            clientNetWork.TimeOutEvent += new EventHandler<BasicEventArgs>(clientNetWork_TimeOutEvent);
            // The M18 event is handled as the bound server or a matching candidate going offline.
            clientNetWork.RecieveM18Event += new EventHandler<BasicEventArgs>(ServerOffLine);
            clientNetWork.RecieveServerSyncRequesEvent += new EventHandler<BasicEventArgs>(clientNetWork_RecieveServerSyncRequesEvent);
            clientNetWork.RecieveServerConfEvent += new EventHandler<MachineStateEventArgs>(clientNetWork_RecieveServerConfEvent);
            clientNetWork.ServerRemovedEvent += new EventHandler<BasicEventArgs>(clientNetWork_ServerRemovedEvent);

            // Without a bound server the main page opens for pairing, and a finished match saves
            // settings and moves on to the init page; with a server, init loads metadata before
            // the main page appears.
            if (clientModel.Server == null)
            {
                showMainPageViewModel();
                mainPageViewModel.matchViewModel.MatchCompleteEvent += new EventHandler(matchViewModel_MatchCompleteEvent);
            }
            else
            {
                showInitViewModel();
            }
        }

        private string path;
        private string fullPath;

        private object LockSaveObj;

        /// <summary>
        /// Saves device info and config before switching pages, so the new pairing is stored before
        /// metadata loading begins.
        /// </summary>
        private void matchViewModel_MatchCompleteEvent(object sender, EventArgs e)
        {
            clientModel.SaveDeviceInfo();
            clientModel.SaveConfig();
            showInitViewModel();
        }

        /// <summary>
        /// Get the collection of ViewModels
        /// </summary>
        public ObservableCollection<ViewModelBase> Workspaces
        {
            get
            {
                if (_workspaces == null)
                {
                    _workspaces = new ObservableCollection<ViewModelBase>();
                }

                return _workspaces;
            }
        }

        #region Implementing IDisposable
        /// <summary>
        /// Releases the metadata loaded by the init page; before loading finishes there is nothing
        /// to release.
        /// </summary>
        public void Dispose()
        {
            if (metaData != null)
            {
                metaData.Dispose();
            }
        }
        #endregion Implementing IDisposable

        /// <summary>
        /// Saves are serialised on LockSaveObj, and lockTaken makes Exit run only when Enter
        /// actually took the lock. Any exception from the save is swallowed, so callers get no
        /// failure signal.
        /// </summary>
        public void SaveMetaData()
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(LockSaveObj, ref lockTaken);
                try
                {
                    if (metaData != null)
                    {
                        metaData.SaveMetaData();
                    }
                }
                catch
                {
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(LockSaveObj);
            }
        }

        /// <summary>
        /// Replaces the current page with a new init page; the completion handler is attached
        /// before BindingMetaData starts, so the completion cannot be raised before anyone listens.
        /// </summary>
        private void showInitViewModel()
        {
            Workspaces.Clear();
            InitViewModel ivm = new InitViewModel();
            ivm.BindingCompleted += new EventHandler<RunWorkerCompletedEventArgs>(ivm_BindingCompleted);
            Workspaces.Add(ivm);
            ivm.BindingMetaData(clientModel);
        }

        /// <summary>
        /// e.Result is expected to be the loaded SyMetaData; any other type leaves metaData null
        /// through the as cast.
        /// </summary>
        void ivm_BindingCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Home paths are copied to the network object only here, after binding; Favorites
            // comes from the current user's folder and the rest from the model.
            clientNetWork.homeFavoritesPath = Environment.GetFolderPath(Environment.SpecialFolder.Favorites);
            clientNetWork.homeMusicPath = clientModel.MusicPath;
            clientNetWork.homePhotoPath = clientModel.PhotoPath;
            clientNetWork.homeVideoPath = clientModel.VideoPath;
            clientNetWork.homeFolderPath = clientModel.SyncFolderPath;

            // metaData is set before the handler is detached from the only workspace entry and the
            // main page is shown, so OnGetMetaData and later sync requests see it; removing a
            // freshly built delegate works because delegates compare by target and method.
            metaData = e.Result as SyMetaData;
            (this.Workspaces.ToArray()[0] as InitViewModel).BindingCompleted -= new EventHandler<RunWorkerCompletedEventArgs>(ivm_BindingCompleted);
            // Invoke runs the page switch on the UI thread and waits until it finishes, which also
            // starts the network.
            Dispatcher.FromThread(UIThread).Invoke(new InitFinish(showMainPageViewModel));
        }


        /// <summary>
        /// Created on the first show and reused afterwards; the network is only started in
        /// showMainPageViewModel, after this exists, and the handlers below read its state.
        /// </summary>
        private MainPageViewModel mainPageViewModel;
        private void showMainPageViewModel()
        {
            Workspaces.Clear();

            if (mainPageViewModel == null)
            {
                mainPageViewModel = new MainPageViewModel(clientModel);
                mainPageViewModel.OnGetMetaData += new MainPageViewModel.dlg_GetMetaData(mainPageViewModel_OnGetMetaData);
            }

            Workspaces.Add(mainPageViewModel);
            // Runs on each show of the main page, so the pairing path (main, then init, then main
            // again) calls Start a second time.
            clientNetWork.Start();
        }

        /// <summary>
        /// Hands the current metadata to the main page on request; it is null until the init page's
        /// binding has completed.
        /// </summary>
        void mainPageViewModel_OnGetMetaData(out SyMetaData symetadata)
        {
            symetadata = this.metaData;
        }

        /// <summary>
        /// SyncNetWork delegate function event handler to come here when got auth response in clientNetWork server discover.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void clientNetWork_ReceiveQuestion(object sender, AuthEventArgs e)
        {
            // Invoke blocks the raising thread until RecieveQuestion has run on the UI thread,
            // where it may change the bound PreMatchDevices collection.
            Dispatcher.FromThread(UIThread).Invoke(new DelegateOneArgs(RecieveQuestion), new object[] { e });
        }

        /// <summary>
        /// Delegate functoin.
        /// </summary>
        /// <param name="obj"></param>
        public delegate void DelegateOneArgs(object obj);

        public delegate void InitFinish();

        /// <summary>
        /// Implement of delegate functioin.
        /// </summary>
        /// <param name="obj"></param>
        private void RecieveQuestion(object obj)
        {
            AuthEventArgs args = obj as AuthEventArgs;
            Console.WriteLine("Name : " + args.ServerName);

            // In Match state each unpaired server that answers is added as a candidate, and paired
            // ones are ignored. In Init or Setting only an answer from the bound, non-empty server
            // GUID goes on to send the group and device names. Any other state ignores the
            // question.
            if (mainPageViewModel.CurSyncServerState == SyncState.Match)
            {
                if (args.IsServerPaired) return;
                // The candidate gets a fixed AIOphone platform; only its GUID and name come from
                // the answer.
                SyncDevice searchedDevice = SyncDevice.CreateDevice(args.AuthGuid, PlatformType.AIOphone);
                searchedDevice.MachineName = args.ServerName;
                mainPageViewModel.matchViewModel.PreMatchDevices.Add(searchedDevice);
                return;
            }
            else if (mainPageViewModel.CurSyncServerState == SyncState.Init || mainPageViewModel.CurSyncServerState == SyncState.Setting)
            {
                Guid argsGuid = args.AuthGuid;
                Guid serverGuid = clientModel.Server.DeviceGUID;
                if (!argsGuid.Equals(serverGuid)) return;
                if (args.AuthGuid.Equals(Guid.Empty)) return;

                // The handler is attached once, however many questions are accepted, and removed
                // once a completion is handled in Init or Setting.
                clientNetWork.AuthCompletedEvent -= new EventHandler<AuthEventArgs>(clientNetWork_AuthCompletedEvent);
                clientNetWork.AuthCompletedEvent += new EventHandler<AuthEventArgs>(clientNetWork_AuthCompletedEvent);
                clientNetWork.SendGroupAndDeviceName(args.AuthGuid, clientModel.GroupName, clientModel.DeviceName);
            }
        }

        /// <summary>
        /// NetWork notify to come here when got result of sending AM
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void clientNetWork_AuthCompletedEvent(object sender, AuthEventArgs e)
        {
            // Acts only in Init or Setting and only for the bound, non-empty server GUID; other
            // results leave the handler attached. Success marks both the model's server and the
            // main page online. Failure calls OnRemoveBindServer when it is set and flags
            // ServerRemove.
            if (mainPageViewModel.CurSyncServerState == SyncState.Init || mainPageViewModel.CurSyncServerState == SyncState.Setting)
            {
                Guid argsGuid = e.AuthGuid;
                Guid serverGuid = clientModel.Server.DeviceGUID;
                if (!argsGuid.Equals(serverGuid)) return;
                if (e.AuthGuid.Equals(Guid.Empty)) return;

                if (e.AuthSucces)
                {
                    this.clientModel.Server.IsOnline = true;

                    this.mainPageViewModel.IsOnline = true;
                }
                else
                {
                    if (this.mainPageViewModel.OnRemoveBindServer != null)
                        this.mainPageViewModel.OnRemoveBindServer();

                    this.mainPageViewModel.ServerRemove = true;
                    Console.WriteLine("Server removed");

                }
                // Detached after one matching result; the next accepted question attaches it
                // again.
                clientNetWork.AuthCompletedEvent -= new EventHandler<AuthEventArgs>(clientNetWork_AuthCompletedEvent);
            }
        }

        private void clientNetWork_TimeOutEvent(object sender, BasicEventArgs e)
        {
            // Any exception in this handler is swallowed, and the timeout is then ignored.
            try
            {
                // A timeout from the bound server drops its online state according to the phase:
                // Init or Setting only clears the flags, while Sync also sets a translated timeout
                // message and IsServerConfFail. Any other GUID is treated as a matching candidate
                // that stopped answering.
                if (clientModel.Server != null &&
                    ((clientModel.Server.DeviceGUID).Equals(e.guid)) &&
                           (!(e.guid).Equals(Guid.Empty)))
                {
                    if (mainPageViewModel.CurSyncServerState == SyncState.Init || mainPageViewModel.CurSyncServerState == SyncState.Setting)
                    {
                        this.mainPageViewModel.IsOnline = false;
                        this.clientModel.Server.IsOnline = false;
                    }

                    if (mainPageViewModel.CurSyncServerState == SyncState.Sync)
                    {
                        mainPageViewModel.ErrorMsg = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.TimeOut);
                        mainPageViewModel.IsServerConfFail = true;
                        clientModel.Server.IsOnline = false;
                    }
                }
                else
                {
                    // Candidates are only removed while the user is picking one. The selection is
                    // cleared, the first candidate with the GUID is removed on the UI thread, and
                    // break ends the loop so the changed collection is not enumerated further.
                    if (mainPageViewModel.matchViewModel.CurMatchState == ClientMatchState.WaitingMatch
                        && mainPageViewModel.matchViewModel.PreMatchDevices.Count != 0)
                    {
                        foreach (SyncDevice dev in mainPageViewModel.matchViewModel.PreMatchDevices)
                        {
                            if (dev.DeviceGUID.Equals(e.guid))
                            {
                                mainPageViewModel.matchViewModel.SelectedServer = null;
                                Dispatcher.FromThread(UIThread).Invoke(new DelegateOneArgs(RemoveMatchDevice), new object[] { dev });
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private void ServerOffLine(object sender, BasicEventArgs e)
        {
            // The bound server's online flag drops whatever the current state is.
            if (clientModel.Server != null && ((clientModel.Server.DeviceGUID).Equals(e.guid)) && (!(e.guid).Equals(Guid.Empty)))
            {
                clientModel.Server.IsOnline = false;
            }

            if (mainPageViewModel.CurSyncServerState == SyncState.Sync)
            {
                if ((clientModel.Server.DeviceGUID).Equals(e.guid) && (!(e.guid).Equals(Guid.Empty)))
                {
                    mainPageViewModel.ErrorMsg = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ServerFailed);
                    mainPageViewModel.IsServerConfFail = true;
                }
            }

            // In Match state the candidate with the GUID is looked up; the loop runs to the end,
            // so among duplicates the last match is used, and nothing is removed while it
            // enumerates.
            if (mainPageViewModel.CurSyncServerState == SyncState.Match)
            {
                SyncDevice offlineDevice = null;
                foreach (SyncDevice dev in mainPageViewModel.matchViewModel.PreMatchDevices)
                {
                    if (dev.DeviceGUID == e.guid)
                    {
                        offlineDevice = dev;
                    }
                }

                if (offlineDevice != null)
                {
                    if (mainPageViewModel.matchViewModel.CurMatchState == ClientMatchState.WaitingMatch)
                    {
                        // The selection is cleared first when it is the vanished device, so the
                        // view does not keep a removed item selected.
                        if (mainPageViewModel.matchViewModel.SelectedServer != null &&
                            mainPageViewModel.matchViewModel.SelectedServer.Equals(offlineDevice))
                        {
                            mainPageViewModel.matchViewModel.SelectedServer = null;
                        }
                        Dispatcher.FromThread(UIThread).Invoke(new DelegateOneArgs(RemoveMatchDevice), new object[] { offlineDevice });
                    }

                    // Both Connecting and ShowPinCode turn into ServerBusy; WaitingMatch has
                    // already been handled by the removal above.
                    if (mainPageViewModel.matchViewModel.CurMatchState == ClientMatchState.Connecting)
                    {
                        mainPageViewModel.matchViewModel.CurMatchState = ClientMatchState.ServerBusy;
                    }

                    if (mainPageViewModel.matchViewModel.CurMatchState == ClientMatchState.ShowPinCode)
                    {
                        mainPageViewModel.matchViewModel.CurMatchState = ClientMatchState.ServerBusy;
                    }
                }
            }
        }

        /// <summary>
        /// when lose a searched device in matching procedure.
        /// </summary>
        /// <param name="ob"></param>
        private void RemoveMatchDevice(object ob)
        {
            // Runs on the UI thread through Dispatcher.Invoke; Remove leaves the list unchanged
            // when the object is not in it.
            mainPageViewModel.matchViewModel.PreMatchDevices.Remove(ob as SyncDevice);
        }

        /// <summary>
        /// A sync request is accepted only in Init state and only from the bound server; every
        /// other case, including all other states, falls through to the C_ClientNotReady reply at
        /// the end.
        /// </summary>
        private void clientNetWork_RecieveServerSyncRequesEvent(object sender, BasicEventArgs e)
        {
            Console.WriteLine("Recieve S41");
            if (mainPageViewModel.CurSyncServerState == SyncState.Init)
            if (((clientModel.Server.DeviceGUID).Equals(e.guid)))
            {
                // The reply carries which data kinds this client syncs, taken from the model's
                // flags.
                var args = new RecieveSyncRequestEventArgs(e.guid, true,
                    clientModel.IsContactSync,
                    clientModel.IsCalendarSync,
                    clientModel.IsMyFavoriteSync,
                    clientModel.IsMusicSync,
                    clientModel.IsPhotoSync,
                    clientModel.IsVideoSync,
                    clientModel.IsSyncFolderSync);

                // The main page becomes the receiving side and gets the current metadata before
                // any reply is sent.
                mainPageViewModel.isSource = false;
                mainPageViewModel.LocalSyncMetaData = metaData;

                Console.WriteLine("Send C41");
                // An invalid model sends an OS version error with the model's error text and the
                // state stays Init; both branches return without the not-ready reply.
                if (clientModel.IsValid)
                {
                    clientNetWork.SendMachineState(e.guid, true, args);
                    mainPageViewModel.InitFolder = string.Empty;
                    mainPageViewModel.ErrorMsg = string.Empty;
                    mainPageViewModel.ErrorMsgPair = string.Empty;
                    // Messages are cleared and the state moves to Sync only after the acceptance
                    // has been sent.
                    mainPageViewModel.CurSyncServerState = SyncState.Sync;
                    mainPageViewModel.CreateLocalDataSourceCol(e.guid);
                }
                else
                {
                    clientNetWork.SendErrorMessage(e.guid, (ushort)SyncModel.ErrorMessage.S_CheckServerOSVersionError, clientModel.error);
                }
                return;
            }
            clientNetWork.SendErrorMessage(e.guid, (ushort)SyncModel.ErrorMessage.C_ClientNotReady, string.Empty);
        }

        private void clientNetWork_RecieveServerConfEvent(object sender, MachineStateEventArgs e)
        {
            // Every server configuration message refreshes the main page's metadata reference,
            // whatever the state or GUID.
            mainPageViewModel.LocalSyncMetaData = metaData;
        }

        private void clientNetWork_ServerRemovedEvent(object sender, BasicEventArgs e)
        {
            // Only a removal of the bound, non-empty server in Init or Setting flags ServerRemove;
            // unlike a failed auth, it does not call OnRemoveBindServer.
            if (mainPageViewModel.CurSyncServerState == SyncState.Init || mainPageViewModel.CurSyncServerState == SyncState.Setting)
            {
                Guid argsGuid = e.guid;
                Guid serverGuid = clientModel.Server.DeviceGUID;
                if (!argsGuid.Equals(serverGuid)) return;
                if (e.guid.Equals(Guid.Empty)) return;

                this.mainPageViewModel.ServerRemove = true;

                Console.WriteLine("Server removed");
            }

        }
    }
}
