/*
 * Runs the client side of a sync with one bound server device, using network events from the
 * shared WorkSpaceViewModel.clientNetWork and a SyncTaskDeviceClient that carries the message
 * exchange. A run moves CurSyncTaskState through CollectDestinationData, MakeSyncTable,
 * SyncEachItem and SyncComplete, and that property's setter starts the per-item pass on the source
 * side and tears the run down on completion. On the source side the local and remote merge tables
 * of each task item are merged into FinalUpdateTable and FinalConflictTable. The user resolves the
 * conflicts, deletions are split into per-device delete tables, and then each category is sent
 * entry by entry, with file transfers run on BackgroundWorkers. On the destination side, handlers
 * apply the entries the other device sends. The passes share curSyncEachItem, curUpdateItem and
 * their indices, plus LastFilePath and LastTmpFilePath, which record a file moved aside before a
 * download so it can be put back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Input;
using SyncMetaData;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using SyncModel;
using SyncModel.Client;
using System.Collections.Concurrent;
using System.Windows;
using SyncMetaData.Metadata;
using MultiLanguage;



namespace SyncViewModel.Client
{
    public class MainPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Delegate type for OnDiscoveryServerTimeout, which OnDiscoveryTimeout raises when
        /// SvrDiscovery reports a timeout; nothing happens when no handler is attached.
        /// </summary>
        public delegate void dlg_DiscoveryServerTimeOut();
        public event dlg_DiscoveryServerTimeOut OnDiscoveryServerTimeout;

        /// <summary>
        /// GetMetaData forwards to this out-parameter event; with several handlers attached, the
        /// value written by the last one invoked is the one the caller sees.
        /// </summary>
        public delegate void dlg_GetMetaData(out SyncMetaData.SyMetaData metadata);
        public event dlg_GetMetaData OnGetMetaData;

        /// <summary>
        /// Started and stopped by the discovery commands and closed in Dispose; its timeout is
        /// forwarded through OnDiscoveryTimeout.
        /// </summary>
        SyncLauncherLibrary.ServerDiscovery SvrDiscovery = new SyncLauncherLibrary.ServerDiscovery();

        /// <summary>
        /// Captured in the constructor so conflictTableComplete can be run on the creating thread
        /// through Dispatcher.FromThread, which returns null for a thread without a dispatcher, so
        /// the instance must be built on a thread that has one.
        /// </summary>
        Thread curThread;

        /// <summary>
        /// Chooses the starting mode from cm.Server: with a bound server the device client is set
        /// up and the state is Idle; without one a MatchViewModel is created and the state is
        /// Match, and clientNetWork_ReceiveGroupInfoEvent fills in the server when matching
        /// completes.
        /// </summary>
        public MainPageViewModel(ClientModel cm)
        {
            curThread = Thread.CurrentThread;
            clientModel = cm;
            if (cm.Server != null)
            {
                serverDevice = cm.Server;
                CurSyncServerState = SyncState.Idle;
                syncTaskDevice = new SyncTaskDeviceClient(serverDevice);
                // The same four device hookups are repeated in clientNetWork_ReceiveGroupInfoEvent
                // for the case where no device existed at construction.
                syncTaskDevice.CalendarSaveEventHandler += new EventHandler(syncTaskDevice_CalendarSaveEventHandler);
                syncTaskDevice.ContactSaveEventHandler += new EventHandler(syncTaskDevice_ContactSaveEventHandler);
                syncTaskDevice.OutLookErrorEventHandler += new EventHandler(syncTaskDevice_OutLookErrorEventHandler);
                // textUp routes progress text from the device into InitFolder.
                syncTaskDevice.textUp = new SyncTaskDevice.TextUp(UpdateInitFolder);
            }
            else
            {
                // matchViewModel is only created on this path; clientNetWork_ReceiveGroupInfoEvent
                // and RecieveErrorMsg read matchViewModel.CurMatchState.
                matchViewModel = new MatchViewModel();
                CurSyncServerState = SyncState.Match;
            }
            // These network subscriptions are made once per instance and are never removed.
            // Each new instance adds another handler set to the shared clientNetWork.
            WorkSpaceViewModel.clientNetWork.ReceiveGroupInfoEvent += new EventHandler<SyncNetWork.ReceiveGroupInfoEventArgs>(clientNetWork_ReceiveGroupInfoEvent);
            WorkSpaceViewModel.clientNetWork.RecieveServerConfEvent += new EventHandler<SyncNetWork.MachineStateEventArgs>(clientNetWork_RecieveServerConfEvent);
            WorkSpaceViewModel.clientNetWork.RecieveS31Event += new EventHandler<SyncNetWork.BasicEventArgs>(recieveS31);
            WorkSpaceViewModel.clientNetWork.RecieveM16Event += new EventHandler<SyncNetWork.ErrorEventArgs>(RecieveErrorMsg);
            SvrDiscovery.OnDiscoveryTimeout += new SyncLauncherLibrary.ServerDiscovery.dlg_DiscoveryTimeOut(OnDiscoveryTimeout);
        }

        private bool _isOnline;
        /// <summary>
        /// Raises a change notification only when the value actually changes;
        /// clientNetWork_ReceiveGroupInfoEvent sets it true and stateChange sets it false after a
        /// server-busy or server-interrupted error.
        /// </summary>
        public bool IsOnline
        {
            get { return _isOnline; }
            set
            {
                if (_isOnline != value)
                {
                    _isOnline = value;
                    OnPropertyChanged("IsOnline");
                }
            }
        }

        /// <summary>
        /// Must be set before a sync: SendSyncKnowledge and SyncEndExecute return early when it is
        /// null, while the other sync methods dereference it directly.
        /// </summary>
        public SyncMetaData.SyMetaData LocalSyncMetaData { get; set; }

        /// <summary>
        /// Created either in the constructor or on group info, and reused across runs so its event
        /// subscriptions persist between syncs.
        /// </summary>
        public SyncTaskDeviceClient syncTaskDevice;
        /// <summary>
        /// Decides which half of the protocol this instance plays in a run; within this class it is
        /// only assigned true, in SyncTask after BeginSync succeeds.
        /// </summary>
        public bool isSource;

        /// <summary>
        /// Sources taking part in the current run; null until CreateLocalDataSourceCol first runs
        /// and emptied by SyncEndExecute.
        /// </summary>
        ObservableCollection<DataBase> LocalDataSourceCol;
        /// <summary>
        /// Device GUIDs whose reply is still awaited; only the server's GUID is ever added here,
        /// and when the set empties, the handler that emptied it starts the next step.
        /// </summary>
        ObservableCollection<Guid> PreDestSyncDataDevices = new ObservableCollection<Guid>();

        public SyncTaskState _curSyncTaskState;
        /// <summary>
        /// The setter acts only on a real change, so setting SyncComplete a second time does not
        /// run SyncEndExecute again.
        /// </summary>
        public SyncTaskState CurSyncTaskState
        {
            get { return _curSyncTaskState; }
            set
            {
                if (_curSyncTaskState != value)
                {
                    _curSyncTaskState = value; Console.WriteLine("CurSyncTaskState " + _curSyncTaskState.ToString());
                    // Entering SyncEachItem on the source side first sorts FinalUpdateTable and
                    // resets the category index, because SendSyncEachItem reads the keys by that
                    // index.
                    if (_curSyncTaskState == SyncTaskState.SyncEachItem && isSource)
                    {
                        makeFinalSyncUpdateDist();
                        curSyncEachItemIndex = 0;
                        SendSyncEachItem();


                    }
                    // Entering SyncComplete from any path (finish, cancel, error, file
                    // interruption) runs the shared teardown and returns the client to Idle.
                    if (_curSyncTaskState == SyncTaskState.SyncComplete)
                    {
                        SyncEndExecute();
                        CurSyncServerState = SyncState.Idle;
                    }
                    // Both dialog flags are computed from this state, so their notifications are
                    // raised here rather than in their own getters.
                    OnPropertyChanged("IsShowSyncInit");
                    OnPropertyChanged("IsShowProgressDialog");
                }
            }
        }

        private ObservableCollection<DeleteTable> _localDeleteTableCol;
        /// <summary>
        /// Created on first read so it is never null; MakeDeleteTable clears it and puts this same
        /// instance into its keyed map, so entries added there appear here.
        /// </summary>
        public ObservableCollection<DeleteTable> LocalDeleteTableCol
        {
            get
            {
                if (_localDeleteTableCol == null) _localDeleteTableCol = new ObservableCollection<DeleteTable>();
                return _localDeleteTableCol;
            }
        }

        /// <summary>
        /// Per category, the entries to apply in this run: merged in
        /// CollectDestinationDataCompleteEventHandler, extended with the user's conflict choices
        /// and replaced by a sorted copy in makeFinalSyncUpdateDist.
        /// </summary>
        public Dictionary<SyncTaskItem, ObservableCollection<MergeDataEntry>> FinalUpdateTable = new Dictionary<SyncTaskItem, ObservableCollection<MergeDataEntry>>();
        /// <summary>
        /// Per category, the groups of competing entries that still need a user choice; groups made
        /// only of deletions are settled before they reach this table.
        /// </summary>
        public Dictionary<SyncTaskItem, ObservableCollection<ObservableCollection<MergeDataEntry>>> FinalConflictTable = new Dictionary<SyncTaskItem, ObservableCollection<ObservableCollection<MergeDataEntry>>>();

        private ObservableCollection<ConflictTable> _conflictTableCol;
        /// <summary>
        /// Bound conflict list, created on first read; ConflictSelectOkCMD stays disabled until
        /// every table reports isAllSelected, and with no tables All returns true.
        /// </summary>
        public ObservableCollection<ConflictTable> ConflictTableCol
        {
            get
            {
                if (_conflictTableCol == null)
                    _conflictTableCol = new ObservableCollection<ConflictTable>();

                return _conflictTableCol;
            }
        }
        /// <summary>
        /// Index 0 is the local device's short ID and index 1 the value derived from the server's
        /// GUID; the same list feeds the conflict columns and the delete-table keys.
        /// </summary>
        public List<int> shortIdList { get; set; }
        /// <summary>
        /// Display names aligned with shortIdList: the local machine name first, then the fixed
        /// text "Server".
        /// </summary>
        public List<string> conflictNameList { get; set; }

        private bool _isShowConflictTable;
        /// <summary>
        /// Raises a notification on every set, even with an unchanged value, so the view is told
        /// again each time the dialog is toggled.
        /// </summary>
        public bool IsShowConflictTable
        {
            get { return _isShowConflictTable; }
            set
            {
                _isShowConflictTable = value;
                OnPropertyChanged("IsShowConflictTable");
            }
        }

        private bool _isShowDeleteTable;
        public bool IsShowDeleteTable
        {
            get { return _isShowDeleteTable; }
            set
            {
                _isShowDeleteTable = value;
                OnPropertyChanged("IsShowDeleteTable");
            }
        }


        /// <summary>
        /// Bound server device; replaced by clientNetWork_ReceiveGroupInfoEvent, which also raises
        /// the "serverDevice" notification by hand because this auto-property does not.
        /// </summary>
        public SyncDevice serverDevice { get; set; }
        public ClientModel clientModel { get; set; }

        public SyncState _curSyncServerState;

        /// <summary>
        /// ClientState
        /// </summary>
        public SyncState CurSyncServerState
        {
            // Idle, Sync, Setting and Match gate the commands: SyncCommand needs Idle and
            // RemoveBindCMD needs Idle or Setting.
            get { return _curSyncServerState; }
            set
            {
                if (_curSyncServerState != value)
                {
                    _curSyncServerState = value;
                    Console.WriteLine("CurSyncServerState " + _curSyncServerState.ToString());
                    OnPropertyChanged("CurSyncServerState");
                }
            }
        }

        private MatchViewModel _matchViewModel;
        /// <summary>
        /// Holds the pairing screen's state; the error and group-info handlers advance its
        /// CurMatchState.
        /// </summary>
        public MatchViewModel matchViewModel
        {
            get { return _matchViewModel; }
            set
            {
                _matchViewModel = value;
                OnPropertyChanged("matchViewModel");
            }
        }

        private bool _isDiscovery;
        /// <summary>
        /// Shows whether server discovery is running; set by the two discovery commands.
        /// </summary>
        public bool IsDiscovery
        {
            get { return _isDiscovery; }
            set
            {
                if (_isDiscovery != value)
                {
                    _isDiscovery = value;
                    OnPropertyChanged("IsDiscovery");
                }
            }
        }

        private bool _isUpdatingMetadata;
        /// <summary>
        /// WaitForUpdating sets this together with the CollectDestinationData state.
        /// </summary>
        public bool IsUpdatingMetaData
        {
            get { return _isUpdatingMetadata; }
            set
            {
                if (_isUpdatingMetadata != value)
                {
                    _isUpdatingMetadata = value;
                    OnPropertyChanged("IsUpdatingMetaData");
                }
            }
        }

        private bool _isServerConfFail;
        /// <summary>
        /// Shows the error dialog; set together with ErrorMsg whenever a failure is reported, and
        /// cleared again in stateChange when the user dismisses the dialog.
        /// </summary>
        public bool IsServerConfFail
        {
            get { return _isServerConfFail; }
            set
            {
                _isServerConfFail = value;
                OnPropertyChanged("IsServerConfFail");
            }
        }

        private bool _isShowPassword;
        /// <summary>
        /// Shows the password prompt when the server configuration asks for one; PsOkCMDExecute and
        /// SyncEndExecute hide it.
        /// </summary>
        public bool IsShowPassword
        {
            get { return _isShowPassword; }
            set
            {
                if (_isShowPassword != value)
                {
                    _isShowPassword = value;
                    OnPropertyChanged("IsShowPassword");
                }
            }
        }

        /// <summary>
        /// True only while the run is gathering data, which is when the init dialog shows.
        /// </summary>
        public bool IsShowSyncInit
        {
            get { return CurSyncTaskState == SyncTaskState.CollectDestinationData; }
        }

        /// <summary>
        /// True only during the per-item pass, when the progress dialog shows.
        /// </summary>
        public bool IsShowProgressDialog
        {
            get { return CurSyncTaskState == SyncTaskState.SyncEachItem; }
        }

        /// <summary>
        /// Filled from the server configuration event.
        /// </summary>
        public string Password { get; set; }

        private bool _serverRemove;
        /// <summary>
        /// Raises a notification only on change.
        /// </summary>
        public bool ServerRemove
        {
            get
            {
                return _serverRemove;
            }
            set
            {
                if (_serverRemove != value)
                {
                    _serverRemove = value;
                    OnPropertyChanged("ServerRemove");
                }
            }
        }

        public delegate void dlg_RemoveBindServer();
        public dlg_RemoveBindServer OnRemoveBindServer;

        public delegate void dlg_ReportServerRemoved();
        public dlg_ReportServerRemoved OnReportServerRemoved;

        #region ICommands

        ICommand _stateToSetting;
        /// <summary>
        /// The parameter goes through Convert.ToBoolean, so true (or "True") selects Setting and
        /// false selects Idle.
        /// </summary>
        public ICommand StateToSettingCMD
        {
            get
            {
                if (_stateToSetting == null)
                {
                    _stateToSetting = new RelayCommand(
                        param => SettingStateChanged(param)
                    );
                }
                return _stateToSetting;
            }
        }

        ICommand _stateChangeCMD;
        /// <summary>
        /// The parameter must be a boxed SyncState; the cast in stateChange throws for anything
        /// else.
        /// </summary>
        public ICommand stateChangeCMD
        {
            get
            {
                if (_stateChangeCMD == null)
                {
                    _stateChangeCMD = new RelayCommand(param => this.stateChange(param));
                }
                return _stateChangeCMD;
            }
        }

        ICommand _syncCMD;
        /// <summary>
        /// Enabled only while Idle and with an online server, so a second run cannot start while
        /// one is in progress.
        /// </summary>
        public ICommand SyncCommand
        {
            get
            {
                if (_syncCMD == null)
                {
                    _syncCMD = new RelayCommand(
                        new Action<object>(this.SyncTask),
                        param => this.CurSyncServerState.Equals(SyncState.Idle) && this.serverDevice.IsOnline);
                }
                return _syncCMD;
            }
        }

        ICommand _confValidCMD;
        /// <summary>
        /// CanExecute follows clientModel.IsValid.
        /// </summary>
        public ICommand ConfValidCMD
        {
            get
            {
                if (_confValidCMD == null)
                {
                    _confValidCMD = new RelayCommand(
                        new Action<object>(param => IsConfValid()),
                        param => this.clientModel.IsValid);
                }
                return _confValidCMD;
            }
        }

        ICommand _reconnectCMD;
        /// <summary>
        /// Restarts the shared network client.
        /// </summary>
        public ICommand ReconnectCMD
        {
            get
            {
                if (_reconnectCMD == null)
                {
                    _reconnectCMD = new RelayCommand(
                        new Action<object>(param => ReconnectCMDExecute()));
                }
                return _reconnectCMD;
            }
        }

        ICommand _psOkCMD;
        /// <summary>
        /// The parameter must be a boxed bool; PsOkCMDExecute casts it directly.
        /// </summary>
        public ICommand PsOkCMD
        {
            get
            {
                if (_psOkCMD == null)
                {
                    _psOkCMD = new RelayCommand(
                        new Action<object>(param => PsOkCMDExecute(param)));
                }
                return _psOkCMD;
            }
        }

        ICommand _syncCancelCMD;
        /// <summary>
        /// Ends the run locally and tells the server it was cancelled by the client.
        /// </summary>
        public ICommand SyncCancelCMD
        {
            get
            {
                if (_syncCancelCMD == null)
                {
                    _syncCancelCMD = new RelayCommand(
                        new Action<object>(param => SyncCancelCMDExecute()));
                }
                return _syncCancelCMD;
            }
        }

        ICommand _removeBindCMD;
        /// <summary>
        /// Allowed only while Idle or in Setting, so the binding cannot be cleared during a sync or
        /// while matching.
        /// </summary>
        public ICommand RemoveBindCMD
        {
            get
            {
                if (_removeBindCMD == null)
                {
                    _removeBindCMD = new RelayCommand(
                        new Action<object>(param => RemoveBindCMDExecute()),
                        param => CurSyncServerState == SyncState.Idle || CurSyncServerState == SyncState.Setting);
                }
                return _removeBindCMD;
            }
        }

        ICommand _ConflictSelectOkCMD;
        /// <summary>
        /// Enabled once every conflict table has a choice for each of its items.
        /// </summary>
        public ICommand ConflictSelectOkCMD
        {
            get
            {
                if (_ConflictSelectOkCMD == null)
                {
                    _ConflictSelectOkCMD = new RelayCommand(
                         new Action<object>(param => ConflictSelectOkCMDExecute()),
                         param => this.ConflictTableCol.All(c => c.isAllSelected));
                }
                return _ConflictSelectOkCMD;
            }
        }

        ICommand _DiscoveryServerCMD;
        /// <summary>
        /// Starts server discovery and raises IsDiscovery.
        /// </summary>
        public ICommand DiscoveryServerCMD
        {
            get
            {
                if (_DiscoveryServerCMD == null)
                {
                    _DiscoveryServerCMD = new RelayCommand(
                        new Action<object>(param => DiscoveryServerCMDExecute()));
                }
                return _DiscoveryServerCMD;
            }
        }

        ICommand _StopDiscoveryServerCMD;
        /// <summary>
        /// Stops server discovery and clears IsDiscovery.
        /// </summary>
        public ICommand StopDiscoveryServerCMD
        {
            get
            {
                if (_StopDiscoveryServerCMD == null)
                {
                    _StopDiscoveryServerCMD = new RelayCommand(
                        new Action<object>(param => StopDiscoveryServerCMDExecute()));
                }
                return _StopDiscoveryServerCMD;
            }
        }

        #endregion // ICommands


        /// <summary>
        /// Yields null when no handler is attached, because the out value is preset before the
        /// event is tried.
        /// </summary>
        public void GetMetaData(out SyncMetaData.SyMetaData metadata)
        {
            metadata = null;
            if (OnGetMetaData != null)
            {
                OnGetMetaData(out metadata);
            }
        }


        /// <summary>
        /// 클라이언트가 ChangeSet 생성중이라면 기다린다.
        /// </summary>
        public void WaitForUpdating()
        {
            // Switching to CollectDestinationData also shows the init dialog, because
            // IsShowSyncInit is derived from this state.
            CurSyncTaskState = SyncTaskState.CollectDestinationData;
            IsUpdatingMetaData = true;
        }

        /// <summary>
        /// 종료 시 클라이언트에서 수행해야 하는 부분
        /// </summary>
        public void Dispose()
        {
            // Discovery is closed first, then any file moved aside by an unfinished download is
            // put back.
            SvrDiscovery.Close();
            RestoreFromTempFile();
        }

        /// <summary>
        /// Marks sync init as finished and wires the side-specific handlers; SyncEndExecute removes
        /// these same subscriptions at the end of the run, so each run adds one set.
        /// </summary>
        private void recieveS31(object sender, SyncNetWork.BasicEventArgs e)
        {

            // Set before SendSyncKnowledge, which does nothing unless this flag is true.
            syncTaskDevice.FinishSyncInit = true;
            if (isSource)
            {
                SendSyncKnowledge(e.guid);
                syncTaskDevice.DestUpdateTableStateOKEvent += new EventHandler(std_DestUpdateTableStateOKEvent);
            }
            else
            {
                // The destination side learns of each entry the other side applied
                // (updateMergeEntryEvent), of each entry it must itself apply
                // (updateMergeEntryExecuteEvent) and of the per-category entry count.
                syncTaskDevice.updateMergeEntryEvent += new EventHandler<UpdateMergeEntryEventArgs>(RecieveUpdateMergeEntryEventHandler);
                syncTaskDevice.updateMergeEntryExecuteEvent += new EventHandler<UpdateMergeEntryEventArgs>(RecieveUpdateMergeEntryExecuteEventHandler);
                syncTaskDevice.recieveSourceUpdateTableCountEvent += new EventHandler(RecieveSourceUpdateTableCountEventHandler);
            }

        }

        /// <summary>
        /// The device passes an object[] as sender, with the task item at index 1; the handler only
        /// acts for Calendar and hands a copy of the calendar merge entries to the calendar
        /// source's background worker.
        /// </summary>
        private void syncTaskDevice_CalendarSaveEventHandler(object sender, EventArgs e)
        {
            object[] obj = sender as object[];
            SyncTaskItem item = (SyncTaskItem)obj[1];


            if (item == SyncTaskItem.Calendar)
            {
                Console.WriteLine("syncTaskDevice_CalendarSaveEventHandler : ");
                ObservableCollection<MergeDataEntry> mergeDataEntries = new ObservableCollection<MergeDataEntry>();
                // The entries go into a new collection (same entry objects) so the worker does not
                // iterate the device's live collection; source uses its local merge table,
                // destination the destination table.
                if (isSource)
                    foreach (MergeDataEntry ms in syncTaskDevice.LocalMergeCol[SyncTaskItem.Calendar])
                    {
                        mergeDataEntries.Add(ms);
                    }
                else
                    foreach (MergeDataEntry ms in syncTaskDevice.DestinationMergeCol[SyncTaskItem.Calendar])
                    {
                        mergeDataEntries.Add(ms);
                    }
                // The handshake flags are reset under the device's lockObj before the worker is
                // started, so the flags are already clear by the time its completion handler runs.
                lock (syncTaskDevice.lockObj)
                {
                    if (isSource)
                    {
                        syncTaskDevice.isM2Complete = false;
                        syncTaskDevice.isRecieveM3 = false;
                    }
                    else
                    {
                        syncTaskDevice.isSendM3 = false;
                    }
                }
                // The completion handler matching this side is attached here, and SyncEndExecute
                // removes the same handler at the end of the run.
                if (isSource)
                    LocalSyncMetaData.CalendarDataSource.localUpdateDataCollWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(syncTaskDevice.SourceOutLookDataCollCompleted);
                else
                    LocalSyncMetaData.CalendarDataSource.localUpdateDataCollWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(syncTaskDevice.DestinationOutLookDataCollCompleted);
                LocalSyncMetaData.CalendarDataSource.localUpdateDataCollWorker.RunWorkerAsync(mergeDataEntries);
            }
        }

        /// <summary>
        /// Same steps as the calendar handler, applied to Contact entries and the contact source's
        /// worker.
        /// </summary>
        private void syncTaskDevice_ContactSaveEventHandler(object sender, EventArgs e)
        {
            object[] obj = sender as object[];
            SyncTaskItem item = (SyncTaskItem)obj[1];


            if (item == SyncTaskItem.Contact)
            {
                Console.WriteLine("syncTaskDevice_ContactSaveEventHandler : ");
                ObservableCollection<MergeDataEntry> mergeDataEntries = new ObservableCollection<MergeDataEntry>();
                if (isSource)
                    foreach (MergeDataEntry ms in syncTaskDevice.LocalMergeCol[SyncTaskItem.Contact])
                    {
                        mergeDataEntries.Add(ms);
                    }
                else
                    foreach (MergeDataEntry ms in syncTaskDevice.DestinationMergeCol[SyncTaskItem.Contact])
                    {
                        mergeDataEntries.Add(ms);
                    }
                lock (syncTaskDevice.lockObj)
                {
                    if (isSource)
                    {
                        syncTaskDevice.isM2Complete = false;
                        syncTaskDevice.isRecieveM3 = false;
                    }
                    else
                    {
                        syncTaskDevice.isSendM3 = false;
                    }
                }
                if (isSource)
                    LocalSyncMetaData.ContactDataSource.localUpdateDataCollWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(syncTaskDevice.SourceOutLookDataCollCompleted);
                else
                    LocalSyncMetaData.ContactDataSource.localUpdateDataCollWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(syncTaskDevice.DestinationOutLookDataCollCompleted);
                LocalSyncMetaData.ContactDataSource.localUpdateDataCollWorker.RunWorkerAsync(mergeDataEntries);
            }
        }

        /// <summary>
        /// The sender is the failing task item itself; for each source of that type with isError
        /// set, the error code is reported to the device and shown.
        /// </summary>
        private void syncTaskDevice_OutLookErrorEventHandler(object sender, EventArgs e)
        {
            SyncTaskItem item = (SyncTaskItem)sender;
            foreach (DataBase db in LocalDataSourceCol)
            {
                if (db.watchType == item)
                {
                    if (db.isError)
                    {
                        WorkSpaceViewModel.clientNetWork.SendErrorMessage(syncTaskDevice.DeviceGUID, db.errorID, string.Empty);
                        ErrorMsg = db.errorMessage;
                        // Copying the message into ErrorMsgPair marks it as run-ending:
                        // stateChange sees the two equal on dismissal and sets SyncComplete.
                        ErrorMsgPair = ErrorMsg;
                        IsServerConfFail = true;
                    }
                }
            }
        }

        /// <summary>
        /// 싱크를 요청받아서 수락하면, Server에서 Knowledge 추출 메세지를 보낸다.
        /// Client(Destination)에서는 추출한 Knowledage를 Server(Source)에 전송한다.
        /// </summary>
        public void SendSyncKnowledge(Guid g)
        {
            // Requires loaded metadata and a finished sync init; otherwise no knowledge is
            // collected and nothing is sent.
            if (LocalSyncMetaData == null)
                return;

            if (syncTaskDevice.FinishSyncInit)
            {
                CreateLocalDataSourceCol(g);
                // The sources and their knowledge must exist before the device collects and sends
                // it, hence this order.
                syncTaskDevice.SendCurCollectKnowledge();
            }
        }

        /// <summary>
        /// Builds the run's source list from the client's per-category switches, reports a missing
        /// contact or calendar source, copies the switches to the device, collects each source's
        /// knowledge, hands it to the device, wires the run's callbacks and calls EndWatcher on
        /// every source.
        /// </summary>
        public void CreateLocalDataSourceCol(Guid g)
        {
            CurSyncTaskState = SyncTaskState.CollectDestinationData;
            LocalDataSourceCol = new ObservableCollection<DataBase>();
            // If a selected contact or calendar source is absent, the CalendarNotFound code is
            // reported, ErrorMsg and ErrorMsgPair are set alike and the method returns with an
            // empty source list and no device callbacks wired.
            if ((clientModel.IsContactSync && LocalSyncMetaData.ContactDataSource == null)
           || (clientModel.IsCalendarSync && LocalSyncMetaData.CalendarDataSource == null))
            {
                WorkSpaceViewModel.clientNetWork.SendErrorMessage(syncTaskDevice.DeviceGUID, (ushort)MultiLanguage.DataProvider.QueryData.CalendarNotFound, string.Empty);
                ErrorMsg = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.CalendarNotFound);
                ErrorMsgPair = ErrorMsg;
                IsServerConfFail = true;
                return;
            }
            else
            {

                if (clientModel.IsContactSync && LocalSyncMetaData.ContactDataSource != null)
                {
                    LocalDataSourceCol.Add(LocalSyncMetaData.ContactDataSource);
                    // A progress callback is attached only when the source has none, so progress
                    // text from the source ends up in InitFolder.
                    if (LocalSyncMetaData.ContactDataSource.info == null)
                    {
                        LocalSyncMetaData.ContactDataSource.info = new DataBase.UpdateInfo(UpdateInitFolder);
                    }

                }
                if (clientModel.IsCalendarSync && LocalSyncMetaData.CalendarDataSource != null)
                {
                    LocalDataSourceCol.Add(LocalSyncMetaData.CalendarDataSource);
                    if (LocalSyncMetaData.CalendarDataSource.info == null)
                    {
                        LocalSyncMetaData.CalendarDataSource.info = new DataBase.UpdateInfo(UpdateInitFolder);
                    }
                }
            }
            // These sources are added without a null check; the knowledge loop below skips null
            // entries.
            if (clientModel.IsMyFavoriteSync)
                LocalDataSourceCol.Add(LocalSyncMetaData.MyFavoriteDataSource);
            if (clientModel.IsSyncFolderSync)
                LocalDataSourceCol.Add(LocalSyncMetaData.SyncFolderDataSource);
            if (clientModel.IsPhotoSync)
                LocalDataSourceCol.Add(LocalSyncMetaData.PhotoDataSource);
            if (clientModel.IsVideoSync)
                LocalDataSourceCol.Add(LocalSyncMetaData.VideoDataSource);
            if (clientModel.IsMusicSync)
                LocalDataSourceCol.Add(LocalSyncMetaData.MusicDataSource);


            syncTaskDevice.IsContactSync = clientModel.IsContactSync;
            syncTaskDevice.IsCalendarSync = clientModel.IsCalendarSync;
            syncTaskDevice.IsMyFavoriteSync = clientModel.IsMyFavoriteSync;
            syncTaskDevice.IsMusicSync = clientModel.IsMusicSync;
            syncTaskDevice.IsPhotoSync = clientModel.IsPhotoSync;
            syncTaskDevice.IsVideoSync = clientModel.IsVideoSync;
            syncTaskDevice.IsSyncFolderSync = clientModel.IsSyncFolderSync;
            // One knowledge entry per watchType; Dictionary.Add throws if two sources share the
            // same watchType.
            Dictionary<SyncTaskItem, Knowledge> knowledgeDic = new Dictionary<SyncTaskItem, Knowledge>();
            foreach (DataBase data in LocalDataSourceCol)
            {
                // InitFolder shows each category name as its knowledge is read and ends with the
                // last source's type.
                InitFolder = string.Empty;
                if (data != null)
                {
                    InitFolder = data.watchType.ToString();
                    knowledgeDic.Add(data.watchType, data.GetKnowledge());
                }
            }
            // The task pool is built from the knowledge before the callbacks below are attached.
            syncTaskDevice.makeSyncTaskPool(knowledgeDic);
            syncTaskDevice.CollectDestinationDataCompleteEvent += new EventHandler(CollectDestinationDataCompleteEventHandler);
            syncTaskDevice.getLocalUpdateTable = new SyncTaskDevice.GetLocalUpdateTable(GetLocalUpdateTable);
            syncTaskDevice.syncCompleteDeleget = new SyncTaskDevice.SyncCompleteDeleget(syncCompleteEventHandler);

            syncTaskDevice.makeRecieveEventHandler(isSource);
            syncTaskDevice.isDeleteNotify = new SyncTaskDevice.IsDeleteNotify(isDeleteNotifyEventHandler);
            // Removing before adding keeps exactly one subscription across repeated runs; removing
            // a handler that is not attached has no effect.
            syncTaskDevice.DestDeleteOkEvent -= new EventHandler(syncTaskDevice_DestDeleteOkEvent);
            syncTaskDevice.DestDeleteOkEvent += new EventHandler(syncTaskDevice_DestDeleteOkEvent);
            foreach (DataBase db in LocalDataSourceCol)
            {
                // Same remove-then-add pattern for the interrupt handler; BeginWatcher is called
                // again when the run ends, in SendSyncEachItem, syncCompleteEventHandler or
                // SyncEndExecute.
                db.watcher.OnSyncInterrupt -= new Watcher.dlg_OnSyncInterrupt(watcher_OnSyncInterrupt);
                db.watcher.OnSyncInterrupt += new Watcher.dlg_OnSyncInterrupt(watcher_OnSyncInterrupt);
                db.EndWatcher();

            }
        }

        /// <summary>
        /// A watched file changed during the run: the state change runs the teardown first, then
        /// the server is told which path caused the interruption.
        /// </summary>
        private void watcher_OnSyncInterrupt(string filepath)
        {

            CurSyncTaskState = SyncTaskState.SyncComplete;
            WorkSpaceViewModel.clientNetWork.SendErrorMessage(serverDevice.DeviceGUID, (ushort)MultiLanguage.DataProvider.QueryData.ClientFileChangedSyncInterrupted, ", " + filepath + " " + MultiLanguage.DataProvider.GetTranslatedStr(DataProvider.QueryData.ExecuteError));
        }

        /// <summary>
        /// Acts only once the device reports its collection state as Complete; it then merges, per
        /// category, the local and the destination merge tables into one update table plus groups
        /// of conflicting entries.
        /// </summary>
        private void CollectDestinationDataCompleteEventHandler(object sender, EventArgs e)
        {
            if (syncTaskDevice.CurSyncTaskCollectDataState == SyncTaskCollectDataState.Complete)
            {
                CurSyncTaskState = SyncTaskState.MakeSyncTable;
                Console.WriteLine("Start Make Conflict Table : " + DateTime.Now.TimeOfDay);
                Dictionary<SyncTaskItem, ObservableCollection<ObservableCollection<MergeDataEntry>>> updateItemDic =
                            new Dictionary<SyncTaskItem, ObservableCollection<ObservableCollection<MergeDataEntry>>>();

                foreach (DataBase data in LocalDataSourceCol)  //분류별 Source와 Dest의 업데이트 테이블을 합침
                {
                    SyncTaskItem item = data.watchType;
                    ObservableCollection<ObservableCollection<MergeDataEntry>> mergeTables = new ObservableCollection<ObservableCollection<MergeDataEntry>>();

                    // A category present on only one side yields a single-table list, so the merge
                    // still runs for it.
                    if (syncTaskDevice.LocalMergeCol.Keys.Contains(item))
                        mergeTables.Add(syncTaskDevice.LocalMergeCol[item]);
                    if (syncTaskDevice.DestinationMergeCol.Keys.Contains(item))
                        mergeTables.Add(syncTaskDevice.DestinationMergeCol[item]);
                    updateItemDic.Add(item, mergeTables);
                }
                // Both tables are cleared before refilling so entries from an earlier run do not
                // carry over and Add cannot hit an existing key.
                FinalUpdateTable.Clear(); FinalConflictTable.Clear();
                foreach (var ud in updateItemDic)
                {
                    ObservableCollection<ObservableCollection<MergeDataEntry>> conflictTableCol = new ObservableCollection<ObservableCollection<MergeDataEntry>>();
                    // GetMergeTable returns the merged update list and fills conflictTableCol with
                    // the groups of entries that compete for the same item.
                    FinalUpdateTable.Add(ud.Key, PELRAVELMetaDataStore.GetMergeTable(ud.Value, ref conflictTableCol));
                    ObservableCollection<ObservableCollection<MergeDataEntry>> unresolvedConflicts = new ObservableCollection<ObservableCollection<MergeDataEntry>>();
                    foreach (ObservableCollection<MergeDataEntry> item in conflictTableCol)
                    {
                        // A group in which every entry is a deletion needs no choice, so its first
                        // entry goes straight into the update table; for example, two Deleted
                        // entries resolve automatically, while one Deleted and one Changed entry
                        // stay unresolved.
                        if (item.All(c => c.FileChangedFlage == WatcherChangeTypes.Deleted))
                        {
                            FinalUpdateTable[ud.Key].Add(item.First());

                        }
                        else
                        {
                            unresolvedConflicts.Add(item);
                        }
                    }
                    FinalConflictTable.Add(ud.Key, unresolvedConflicts);
                }
                // Called directly with null arguments; the conflict UI and the next step follow
                // from it.
                syncTaskViewModel_conflictTableCompleteEvent(null, null);


            }
        }

        /// <summary>
        /// Device callback that returns the changes of the matching source relative to knowledge k;
        /// on a source error the failure is reported and an empty collection is returned, as it
        /// also is when no source matches.
        /// </summary>
        public ObservableCollection<MergeDataEntry> GetLocalUpdateTable(SyncTaskItem item, Knowledge k)
        {
            foreach (DataBase db in LocalDataSourceCol)
            {
                if (db.watchType == item)
                {
                    ObservableCollection<MergeDataEntry> ls = db.GetUpdateItems(k);
                    if (!db.isError)
                        return ls;
                    else
                    {
                        WorkSpaceViewModel.clientNetWork.SendErrorMessage(serverDevice.DeviceGUID, db.errorID, string.Empty);
                        ErrorMsg = db.errorMessage;
                        ErrorMsgPair = ErrorMsg;
                        IsServerConfFail = true;
                    }
                }
            }
            return new ObservableCollection<MergeDataEntry>();
        }

        /// <summary>
        /// Invoke runs conflictTableComplete synchronously on the creating thread, so
        /// ConflictTableCol is filled before its Count is checked; with no conflicts the run
        /// continues at once as if the user had confirmed.
        /// </summary>
        private void syncTaskViewModel_conflictTableCompleteEvent(object sender, EventArgs e)
        {
            Dispatcher.FromThread(curThread).Invoke(new WorkSpaceViewModel.InitFinish(conflictTableComplete));
            if (ConflictTableCol.Count != 0)
            {
                IsShowConflictTable = true;
            }
            else
            {
                ConflictSelectOkCMDExecute();
            }
        }

        /// <summary>
        /// Rebuilds the conflict tables: shortIdList gets the local short ID and an int read from
        /// the server GUID's bytes 12 to 15, and a table is added only for categories that still
        /// have unresolved conflicts.
        /// </summary>
        private void conflictTableComplete()
        {
            ConflictTableCol.Clear();
            shortIdList = new List<int>();
            conflictNameList = new List<string>();
            shortIdList.Add(LocalSyncMetaData._deviceShortID);
            conflictNameList.Add(System.Environment.MachineName);
            // BitConverter reads the four bytes in machine byte order, so on a little-endian
            // machine a GUID whose ToByteArray ends in 01 00 00 00 gives 1; MakeDeleteTable
            // computes the same key.
            shortIdList.Add(BitConverter.ToInt32(syncTaskDevice.DeviceGUID.ToByteArray(), 12));
            conflictNameList.Add("Server");
            foreach (KeyValuePair<SyncTaskItem, ObservableCollection<ObservableCollection<MergeDataEntry>>> conflicts in FinalConflictTable)
            {
                if (conflicts.Value.Count != 0)
                {
                    ConflictTable ct = new ConflictTable(
                        shortIdList,
                        conflicts.Value,
                        getPolicyByTaskItem(conflicts.Key), conflicts.Key
                    );
                    ConflictTableCol.Add(ct);
                }
            }
            Console.WriteLine("Finish Make Conflict Table : " + DateTime.Now.TimeOfDay);
        }
        /// <summary>
        /// Maps a task item to the server policy stored on the device; Picture uses PhotoPolicy and
        /// Document uses SyncFolderPolicy, and any other value gets a new default SyncPolicy.
        /// </summary>
        private SyncPolicy getPolicyByTaskItem(SyncTaskItem sti)
        {
            switch (sti)
            {
                case SyncTaskItem.Contact:
                    return syncTaskDevice.ContactPolicy;

                case SyncTaskItem.Calendar:
                    return syncTaskDevice.CalendarPolicy;

                case SyncTaskItem.MyFavorite:
                    return syncTaskDevice.MyFavoritePolicy;

                case SyncTaskItem.Music:
                    return syncTaskDevice.MusicPolicy;

                case SyncTaskItem.Picture:
                    return syncTaskDevice.PhotoPolicy;

                case SyncTaskItem.Video:
                    return syncTaskDevice.VideoPolicy;

                case SyncTaskItem.Document:
                    return syncTaskDevice.SyncFolderPolicy;
            }
            return new SyncPolicy();
        }
        /// <summary>
        /// Appends each chosen entry to its category's update table; every conflict table was built
        /// from a FinalConflictTable key, which also exists in FinalUpdateTable, so the indexer
        /// finds its list.
        /// </summary>
        private void ConflictSelectOkCMDExecute()
        {
            foreach (ConflictTable cols in ConflictTableCol)
            {
                foreach (ConflictItem ci in cols.ConflictItemCol)
                {
                    FinalUpdateTable[cols.syncTaskItem].Add(ci.SelectedEntry.mde); // 업데이트 테이블 생성하기
                }
            }
            // The delete tables are built only after the chosen entries are in, so chosen
            // deletions are included.
            MakeDeleteTable();
            // Closed after the delete table is made, so that the conflict dialog can show it
            // (IsShowDeleteTable) before the deletions go out.
            IsShowConflictTable = false;
        }

        /// <summary>
        /// Splits every Deleted entry into per-device delete tables keyed by short ID: the local
        /// table is LocalDeleteTableCol and the server's is the device's DestDeleteTableCol; the
        /// two keys must differ, as Dictionary.Add throws on a duplicate.
        /// </summary>
        private void MakeDeleteTable()
        {
            Dictionary<int, ObservableCollection<DeleteTable>> deleteTableCol = new Dictionary<int, ObservableCollection<DeleteTable>>();
            LocalDeleteTableCol.Clear();
            deleteTableCol.Add(LocalSyncMetaData._deviceShortID, LocalDeleteTableCol);

            syncTaskDevice.DestDeleteTableCol.Clear();
            deleteTableCol.Add(BitConverter.ToInt32(syncTaskDevice.DeviceGUID.ToByteArray(), 12), syncTaskDevice.DestDeleteTableCol);

            foreach (KeyValuePair<SyncTaskItem, ObservableCollection<MergeDataEntry>> updateTable in FinalUpdateTable)   // 분류별
            {
                foreach (MergeDataEntry item in updateTable.Value)  // 업데이트테이블
                {
                    if (item.FileChangedFlage == WatcherChangeTypes.Deleted)
                    {
                        // A deletion is queued for every device in shortIdList except the one that
                        // produced it: an entry deleted on the server goes into the local table
                        // and a local deletion goes into the server's table; an ID matching
                        // neither lands in both.
                        foreach (int sid in shortIdList) // 디바이스
                        {
                            if (item.deviceShortID != sid)
                            {
                                var ls = deleteTableCol[sid];
                                // The Any check keeps one DeleteTable per category per device, so
                                // the Where below yields exactly that table.
                                if (!ls.Any(c => c.syncTaskItem == updateTable.Key)) deleteTableCol[sid].Add(new DeleteTable(updateTable.Key));
                                IEnumerable<DeleteTable> itemTables = deleteTableCol[sid].Where(c => c.syncTaskItem == updateTable.Key);


                                if (itemTables.Count() == 1)
                                {
                                    itemTables.ElementAt(0).DeleteItemPathCol.Add(item.itemPath);
                                    itemTables.ElementAt(0).DeleteMergeEntryCol.Add(item);
                                }
                            }
                        }

                    }
                }
            }
            // The deletion step comes last: the server's delete table goes out with M13 and M14,
            // and SyncEachItem starts when the server answers M15 (syncTaskDevice_DestDeleteOkEvent).
            IsShowDeleteTable = isDeleteNotifyEventHandler() && LocalDeleteTableCol.Count > 0;
            // When the server has nothing to delete, the per-item pass starts at once; otherwise
            // the run waits for the server's reply in syncTaskDevice_DestDeleteOkEvent.
            if (syncTaskDevice.DestDeleteTableCol.Count > 0)
                syncTaskDevice.SendDestDeleteTableCount();
            else
                CurSyncTaskState = SyncTaskState.SyncEachItem;
        }

        /// <summary>
        /// The server's M15 ends the deletion step.
        /// </summary>
        private void syncTaskDevice_DestDeleteOkEvent(object sender, EventArgs e)
        {
            // Only the source side drives the per-item pass.
            if (isSource)
                CurSyncTaskState = SyncTaskState.SyncEachItem;
        }

        /// <summary>
        /// Callback used by the device and the sources to push progress text.
        /// </summary>
        public void UpdateInitFolder(String str)
        {
            InitFolder = str;
        }
        private string _initFolder = "";
        /// <summary>
        /// Progress text bound to the dialogs: a category name during collection, a translated
        /// category label during the per-item pass.
        /// </summary>
        public string InitFolder
        {
            get { return _initFolder; }
            set
            {
                _initFolder = value;
                OnPropertyChanged("InitFolder");
            }
        }

        private string _errorMsg = string.Empty;
        /// <summary>
        /// Message shown in the error dialog, which IsServerConfFail opens.
        /// </summary>
        public string ErrorMsg
        {
            get { return _errorMsg; }
            set
            {
                _errorMsg = value;
                OnPropertyChanged("ErrorMsg");
            }
        }

        /// <summary>
        /// A copy of ErrorMsg marks the message as one that ends the run when dismissed;
        /// stateChange compares the two, and messages set without it (such as server busy) take the
        /// other branch there.
        /// </summary>
        public string ErrorMsgPair;

        private int _initProgress;
        /// <summary>
        /// Percent of the current category's items applied, from 0 to 100.
        /// </summary>
        public int InitProgress
        {
            get { return _initProgress; }
            set
            {
                _initProgress = value;
                OnPropertyChanged("InitProgress");
            }
        }

        /// <summary>
        /// Replaces each category's list with a sorted copy; because OrderBy is stable, the second
        /// OrderBy sorts by replicaId while keeping tick order within equal IDs, so (id 2, t 5),
        /// (id 1, t 9), (id 1, t 3) become (1,3), (1,9), (2,5).
        /// </summary>
        private void makeFinalSyncUpdateDist()
        {
            Dictionary<SyncTaskItem, ObservableCollection<MergeDataEntry>> sortedUpdateTable =
                            new Dictionary<SyncTaskItem, ObservableCollection<MergeDataEntry>>();

            foreach (var updateTable in FinalUpdateTable)
            {
                List<MergeDataEntry> sortedEntries = updateTable.Value.OrderBy(c => c.replicaTickes).OrderBy(c => c.replicaId).ToList();

                sortedUpdateTable.Add(updateTable.Key, new ObservableCollection<MergeDataEntry>(sortedEntries));
            }
            FinalUpdateTable = sortedUpdateTable;
        }

        /// <summary>
        /// Index into FinalUpdateTable.Keys of the category being sent.
        /// </summary>
        int curSyncEachItemIndex;
        /// <summary>
        /// The category currently being applied; the item workers, the completion handlers and
        /// RestoreFromTempFile all read it.
        /// </summary>
        public SyncTaskItem curSyncEachItem;
        /// <summary>
        /// Starts the next category of the per-item pass on the source side, or finishes the run
        /// when every category is done.
        /// </summary>
        private void SendSyncEachItem()
        {
            // A run that has already ended stops here, so late callbacks cannot restart it.
            if (CurSyncTaskState == SyncTaskState.SyncComplete)
                return;
            if (CurSyncTaskState != SyncTaskState.SyncEachItem)
                CurSyncTaskState = SyncTaskState.SyncEachItem;
            InitFolder = "";
            InitProgress = 0;
            // When categories remain, the next key is picked, the item index reset and the server
            // registered as awaited before its count is sent; the reply arrives in
            // std_DestUpdateTableStateOKEvent.
            if (FinalUpdateTable.Count > curSyncEachItemIndex)
            {
                curSyncEachItem = FinalUpdateTable.Keys.ElementAt(curSyncEachItemIndex);
                curUpdateItemIndex = 0;
                PreDestSyncDataDevices.Clear();

                PreDestSyncDataDevices.Add(syncTaskDevice.DeviceGUID); // M5 보낼 디바이스 리스트 생성
                if (syncTaskDevice.SendDestUpdateTableCount(curSyncEachItem, (uint)FinalUpdateTable[curSyncEachItem].Count))
                {
                    InitFolder = MultiLanguage.DataProvider.GetTranslatedStr(SyncTaskDevice.GetQueryData(curSyncEachItem));
                    InitProgress = 0;
                }
                else
                {
                    // When the count cannot be sent, the awaited set is cleared and no further
                    // step is started here.
                    PreDestSyncDataDevices.Clear();
                }

            }
            else
            {
                // All categories are done: watchers restart, each source's data is written to a
                // text file in a Debug folder under the common documents folder, and the run is
                // closed.
                String debugDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments);
                // The forward slashes in this literal work: Windows path APIs
                // accept both kinds of separator.
                debugDir = System.IO.Path.Combine(debugDir, @"PELRAVEL//DataSync//Debug");
                if (!Directory.Exists(debugDir))
                    Directory.CreateDirectory(debugDir);

                foreach (DataBase db in LocalDataSourceCol)
                {
                    // The interrupt handler is removed before watching resumes, so later user
                    // edits do not abort a finished run.
                    db.watcher.OnSyncInterrupt -= new Watcher.dlg_OnSyncInterrupt(watcher_OnSyncInterrupt);
                    db.BeginWatcher();

                    //print temp file
                    db.data.PrintData(System.IO.Path.Combine(debugDir, db.watchType.ToString() + ".txt"));
                }
                Console.WriteLine("Finish Sync ");
                // The local teardown runs through the state setter before the completion message
                // goes to the server.
                CurSyncTaskState = SyncTaskState.SyncComplete;
                syncTaskDevice.SendSyncComplete();
            }

        }

        /// <summary>
        /// The sender must be the device client; a reply from a device not awaited is ignored, and
        /// once no reply is pending the first item of the category is sent.
        /// </summary>
        private void std_DestUpdateTableStateOKEvent(object sender, EventArgs e) // 요청받은 source의 updatetable의 총갯수를 받으면 실행
        {
            Console.WriteLine("std_DestUpdateTableStateOKEvent : " + PreDestSyncDataDevices.Count);
            SyncTaskDeviceClient target = sender as SyncTaskDeviceClient;
            if (PreDestSyncDataDevices.Contains(target.DeviceGUID))
            {
                PreDestSyncDataDevices.Remove(target.DeviceGUID);
            }
            else
            {
                return;
            }
            Console.WriteLine("std_DestUpdateTableStateOKEvent : " + PreDestSyncDataDevices.Count);
            if (PreDestSyncDataDevices.Count == 0)//  받은 업데이트 테이블의 갯수만큼 보낸 M5 메세지 M6이 모두 왔으면
            {
                Console.WriteLine("Recieve M4 will send M7");
                SendEachItemToSyncDataDevice(); //  업데이트 테이블의 아이템을 보낸다
            }

        }

        /// <summary>
        /// Position of the next entry within the current category's update list.
        /// </summary>
        int curUpdateItemIndex;
        /// <summary>
        /// The entry being applied; read by DoWork on a worker thread and by the completion
        /// handlers.
        /// </summary>
        MergeDataEntry curUpdateItem;
        /// <summary>
        /// Sends the current entry to the server and starts applying it; when the list is
        /// exhausted, it stamps the category's sync time and moves to the next category.
        /// </summary>
        private void SendEachItemToSyncDataDevice()
        {
            Console.WriteLine("SendEachItemToSyncDataDevice Count{0} / {1}", curUpdateItemIndex, FinalUpdateTable[curSyncEachItem].Count);
            if (FinalUpdateTable[curSyncEachItem].Count > curUpdateItemIndex)
            {
                curUpdateItem = FinalUpdateTable[curSyncEachItem].ElementAt(curUpdateItemIndex);
                if (syncTaskDevice.SendDestUpdateTableItem(curSyncEachItem, curUpdateItem))
                {
                    PreDestSyncDataDevices.Add(syncTaskDevice.DeviceGUID);
                    // Added once per accepted item and removed once in
                    // std_ServerUpdateTableItemCompleteEvent, so exactly one subscription is
                    // active per item; the two remote handlers use remove-then-add for the same
                    // reason.
                    syncTaskDevice.ServerUpdateTableItemCompleteEvent += new EventHandler(std_ServerUpdateTableItemCompleteEvent);
                    syncTaskDevice.remoteDeleteFileCompleted -= new EventHandler<UpdateMergeEntryEventArgs>(syncTaskDevice_remoteDeleteFileCompleted);
                    syncTaskDevice.remoteUploadFilePrepared -= new EventHandler<UpdateMergeEntryEventArgs>(syncTaskDevice_remoteUploadFilePrepared);
                    syncTaskDevice.remoteDeleteFileCompleted += new EventHandler<UpdateMergeEntryEventArgs>(syncTaskDevice_remoteDeleteFileCompleted);
                    syncTaskDevice.remoteUploadFilePrepared += new EventHandler<UpdateMergeEntryEventArgs>(syncTaskDevice_remoteUploadFilePrepared);


                    // A local creation or change is uploaded only after the server prepares for
                    // it: the worker is started from syncTaskDevice_remoteUploadFilePrepared
                    // instead of here.
                    if (curUpdateItem.deviceShortID == LocalSyncMetaData._deviceShortID)
                    {
                        if (curUpdateItem.FileChangedFlage == WatcherChangeTypes.Created || curUpdateItem.FileChangedFlage == WatcherChangeTypes.Changed)
                        {
                            syncTaskDevice.RequestUploadFile();
                            return;
                        }
                    }

                    // The previous worker's completion handler is detached first, so a late finish
                    // from it cannot report into the current item.
                    if (ExecuteCurUpdateItemBW != null)
                    {
                        ExecuteCurUpdateItemBW.RunWorkerCompleted -= ExecuteCurUpdateItemBW_RunWorkerCompleted;
                    }
                    ExecuteCurUpdateItemBW = new BackgroundWorker();
                    ExecuteCurUpdateItemBW.WorkerSupportsCancellation = true;
                    ExecuteCurUpdateItemBW.DoWork += new DoWorkEventHandler(ExecuteCurUpdateItemBW_DoWork);
                    ExecuteCurUpdateItemBW.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ExecuteCurUpdateItemBW_RunWorkerCompleted);
                    ExecuteCurUpdateItemBW.RunWorkerAsync();
                }

            }
            else
            {
                // Every entry of the category was applied, so its last sync time is recorded
                // before moving on.
                Console.WriteLine(curSyncEachItem + " Last Sync Time : " + DateTime.Now);
                switch (curSyncEachItem)
                {
                    case SyncTaskItem.Contact:
                        clientModel.ContactSyncTime = DateTime.Now;
                        break;
                    case SyncTaskItem.Calendar:
                        clientModel.CalendarSyncTime = DateTime.Now;
                        break;
                    case SyncTaskItem.MyFavorite:
                        clientModel.MyFavoriteSyncTime = DateTime.Now;
                        break;
                    case SyncTaskItem.Music:
                        clientModel.MusicSyncTime = DateTime.Now;
                        break;
                    case SyncTaskItem.Picture:
                        clientModel.PhotoSyncTime = DateTime.Now;
                        break;
                    case SyncTaskItem.Video:
                        clientModel.VideoSyncTime = DateTime.Now;
                        break;
                    case SyncTaskItem.Document:
                        clientModel.SyncFolderSyncTime = DateTime.Now;
                        break;
                }
                curSyncEachItemIndex++;
                SendSyncEachItem();

            }
        }

        /// <summary>
        /// Starts the upload worker once the server is ready, but only when the current entry is a
        /// local creation or change, the same case that deferred it.
        /// </summary>
        void syncTaskDevice_remoteUploadFilePrepared(object sender, UpdateMergeEntryEventArgs e)
        {
            if (curUpdateItem.deviceShortID == LocalSyncMetaData._deviceShortID)
            {
                if (curUpdateItem.FileChangedFlage == WatcherChangeTypes.Created || curUpdateItem.FileChangedFlage == WatcherChangeTypes.Changed)
                {
                    if (ExecuteCurUpdateItemBW != null)
                    {
                        ExecuteCurUpdateItemBW.RunWorkerCompleted -= ExecuteCurUpdateItemBW_RunWorkerCompleted;
                    }
                    ExecuteCurUpdateItemBW = new BackgroundWorker();
                    ExecuteCurUpdateItemBW.WorkerSupportsCancellation = true;
                    ExecuteCurUpdateItemBW.DoWork += new DoWorkEventHandler(ExecuteCurUpdateItemBW_DoWork);
                    ExecuteCurUpdateItemBW.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ExecuteCurUpdateItemBW_RunWorkerCompleted);
                    ExecuteCurUpdateItemBW.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// A delete carried out on the server counts as the item done and goes through the same
        /// completion path as a finished worker.
        /// </summary>
        void syncTaskDevice_remoteDeleteFileCompleted(object sender, UpdateMergeEntryEventArgs e)
        {
            std_DestUpdateTableItemCompleteEvent(syncTaskDevice, new EventArgs());
        }

        /// <summary>
        /// Paths of the file moved aside before a download and of its original location; both are
        /// empty when there is nothing to put back.
        /// </summary>
        private String LastTmpFilePath = String.Empty;
        private String LastFilePath = String.Empty;
        /// <summary>
        /// Moves the existing local file into TempFolder before a download replaces it; returns
        /// false only on an exception, after clearing both paths.
        /// </summary>
        private bool MoveUpdateItemToTmpFile()
        {
            try
            {
                // Example: itemPath "a\b.jpg" becomes "temp" plus a 14-digit yyyyMMddHHmmss stamp
                // plus "_a_b.jpg", keeping the temp name free of subfolders.
                LastTmpFilePath = Path.Combine(TempFolder, "temp" + string.Format("{0:yyyyMMddHHmmss}", DateTime.Now) + "_" + curUpdateItem.itemPath.Replace("\\", "_"));
                LastFilePath = Path.Combine(new[] { Path.Combine(getLocalPathByTaskItem(curSyncEachItem), curUpdateItem.itemPath) });
                if (!Directory.Exists(TempFolder))
                    Directory.CreateDirectory(TempFolder);

                // When no local file exists, only LastFilePath stays set, so a restore still
                // deletes a partial download without moving anything back.
                if (File.Exists(LastFilePath))
                {
                    File.Move(LastFilePath, LastTmpFilePath);
                }
                else
                {
                    LastTmpFilePath = String.Empty;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("================================Move: " + ex.Message);
                LastTmpFilePath = String.Empty;
                LastFilePath = String.Empty;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Folder under the common documents folder that holds files moved aside during downloads.
        /// </summary>
        private string TempFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments), @"PELRAVEL\DataSync\Temp");
        /// <summary>
        /// Puts back the file recorded by MoveUpdateItemToTmpFile: whatever sits at the original
        /// path (for example a partial download) is deleted and the backup moved back, with the
        /// path marked as the sync's own so the watcher does not take the change for a user edit.
        /// </summary>
        private void RestoreFromTempFile()
        {
            DataBase db = null;

            try
            {
                try
                {
                    if (LocalDataSourceCol != null && LocalDataSourceCol.Count > 0)
                    {
                        // First throws when no source matches; the empty catch leaves db null and
                        // the restore proceeds without the watcher mark.
                        db = LocalDataSourceCol.First(c => c.watchType == curSyncEachItem);
                    }
                }
                catch
                {
                }
                if (db != null)
                {
                    db.watcher.SetSyncingFile(LastFilePath);
                }

                if (File.Exists(LastFilePath))
                {
                    File.Delete(LastFilePath);
                }
                if (File.Exists(LastTmpFilePath))
                {
                    File.Move(LastTmpFilePath, LastFilePath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("================================restore: " + ex.Message);
            }
            finally
            {
                // The paths and the watcher mark are cleared even when the restore fails, so a
                // second call does nothing.
                LastFilePath = String.Empty;
                LastTmpFilePath = String.Empty;
                if (db != null) db.watcher.ClearSyncingFile();
            }
        }

        /// <summary>
        /// Deletes the backup after a successful download and clears both paths, so a later
        /// RestoreFromTempFile (at teardown or Dispose) cannot undo the download; delete errors are
        /// ignored.
        /// </summary>
        private void RemoveTempFile()
        {
            try
            {
                if (File.Exists(LastTmpFilePath))
                {
                    File.Delete(LastTmpFilePath);
                }
            }
            catch
            {
            }
            finally
            {
                LastFilePath = String.Empty;
                LastTmpFilePath = String.Empty;
            }
        }

        /// <summary>
        /// Worker for the current entry on the source side; replaced for each item.
        /// </summary>
        BackgroundWorker ExecuteCurUpdateItemBW = null;
        /// <summary>
        /// A cancelled worker reports nothing: a local deletion in a file category sets Cancel on
        /// purpose, and its completion arrives through syncTaskDevice_remoteDeleteFileCompleted
        /// instead.
        /// </summary>
        private void ExecuteCurUpdateItemBW_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                return;
            }

            // DoWork packs its result as { isSuccess, reason }.
            object[] retObject = e.Result as object[];
            bool isSuccess = (bool)retObject[0];
            UpdateItemFailedReason reason = (UpdateItemFailedReason)retObject[1];

            if (isSuccess)
            {
                std_DestUpdateTableItemCompleteEvent(syncTaskDevice, new EventArgs());
                return;
            }
            else
            {
                // A failed local delete is reported as FileChangedForErrorSrc and a failed move
                // aside as ClientFileChangedSyncInterrupted, both with the ExecuteError text
                // appended; any other failure is reported without it.
                if (reason == UpdateItemFailedReason.DeleteLocalFileFailed)
                {
                    WorkSpaceViewModel.clientNetWork.SendErrorMessage(serverDevice.DeviceGUID,
        (ushort)MultiLanguage.DataProvider.QueryData.FileChangedForErrorSrc,
        ", " + (String.IsNullOrEmpty(curUpdateItem.detail) ? curUpdateItem.itemPath : curUpdateItem.detail) + MultiLanguage.DataProvider.GetTranslatedStr(DataProvider.QueryData.ExecuteError));
                }
                else
                if (reason == UpdateItemFailedReason.MoveUpdateItemFailed)
                {
                    WorkSpaceViewModel.clientNetWork.SendErrorMessage(serverDevice.DeviceGUID,
                        (ushort)MultiLanguage.DataProvider.QueryData.ClientFileChangedSyncInterrupted,
                        ", " + (String.IsNullOrEmpty(curUpdateItem.detail) ? curUpdateItem.itemPath : curUpdateItem.detail) + MultiLanguage.DataProvider.GetTranslatedStr(DataProvider.QueryData.ExecuteError));
                }
                else
                {
                    WorkSpaceViewModel.clientNetWork.SendErrorMessage(serverDevice.DeviceGUID, (ushort)MultiLanguage.DataProvider.QueryData.ClientFileChangedSyncInterrupted, ", " + (String.IsNullOrEmpty(curUpdateItem.detail) ? curUpdateItem.itemPath : curUpdateItem.detail));
                }
                // Any failure ends the run, which also restores a file moved aside for the failed
                // download.
                CurSyncTaskState = SyncTaskState.SyncComplete;
            }
        }

        /// <summary>
        /// Applies curUpdateItem on a worker thread: local entries are uploaded or their deletion
        /// sent to the server, while remote entries are deleted or downloaded locally; contact and
        /// calendar items carry a .vcf or .vcs suffix.
        /// </summary>
        private void ExecuteCurUpdateItemBW_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = ExecuteCurUpdateItemBW;

            bool isSuccess = false;
            UpdateItemFailedReason reason = UpdateItemFailedReason.None;
            bool isNeedRestore = false;
            // An item path that resolves outside the category's folder fails with reason None
            // before any file is touched.
            if (!IsInsideLocalPath(curSyncEachItem, curUpdateItem.itemPath))
            {
                e.Result = new object[] { false, reason };
                return;
            }
            if (curUpdateItem.deviceShortID == LocalSyncMetaData._deviceShortID)
            {
                if (curUpdateItem.FileChangedFlage == WatcherChangeTypes.Created || curUpdateItem.FileChangedFlage == WatcherChangeTypes.Changed)
                {
                    // Example: Contact item "abc" is sent as "abc.vcf" from "<contact
                    // folder>\abc.vcf".
                    if (curSyncEachItem == SyncTaskItem.Contact || curSyncEachItem == SyncTaskItem.Calendar)
                    {
                        var ext = (curSyncEachItem == SyncTaskItem.Contact) ? ".vcf" : ".vcs";
                        isSuccess = WorkSpaceViewModel.clientNetWork.SendData(
                        curUpdateItem.itemPath + ext,
                        Path.Combine(getLocalPathByTaskItem(curSyncEachItem), curUpdateItem.itemPath + ext)
                            , curSyncEachItem, SyncNetWork.FileOPMode.Upload);
                    }
                    else
                    {
                        isSuccess = WorkSpaceViewModel.clientNetWork.SendData(curUpdateItem.itemPath
                       , Path.Combine(getLocalPathByTaskItem(curSyncEachItem), curUpdateItem.itemPath)
                       , curSyncEachItem, SyncNetWork.FileOPMode.Upload);
                    }
                }
                if (curUpdateItem.FileChangedFlage == WatcherChangeTypes.Deleted)
                {
                    if (curSyncEachItem == SyncTaskItem.Contact || curSyncEachItem == SyncTaskItem.Calendar)
                    {
                        var ext = (curSyncEachItem == SyncTaskItem.Contact) ? ".vcf" : ".vcs";
                        isSuccess = WorkSpaceViewModel.clientNetWork.SendData(
                        curUpdateItem.itemPath + ext,
                        Path.Combine(getLocalPathByTaskItem(curSyncEachItem), curUpdateItem.itemPath + ext)
                            , curSyncEachItem, SyncNetWork.FileOPMode.Delete);
                    }
                    else
                    {
                        // Deletions in the file categories are carried out by the server; Cancel
                        // makes the completion handler ignore this worker.
                        syncTaskDevice.RequestDeleteFile();
                        e.Cancel = true;
                        return;
                    }
                }
            }
            else
            {
                if (curUpdateItem.FileChangedFlage == WatcherChangeTypes.Deleted)
                {
                    DataBase db = null;
                    try
                    {
                        // Success is set before the delete, so an already missing file counts as
                        // deleted.
                        isSuccess = true;

                        // First throws when no source matches; the catch then reports
                        // DeleteLocalFileFailed.
                        db = LocalDataSourceCol.First(c => c.watchType == curSyncEachItem);
                        if (db != null)
                        {
                            db.watcher.SetSyncingFile(Path.Combine(getLocalPathByTaskItem(curSyncEachItem), curUpdateItem.itemPath));
                        }

                        if (File.Exists(Path.Combine(getLocalPathByTaskItem(curSyncEachItem), curUpdateItem.itemPath)))
                        {
                            File.Delete(Path.Combine(getLocalPathByTaskItem(curSyncEachItem), curUpdateItem.itemPath));
                        }
                    }
                    catch
                    {
                        isSuccess = false;
                        reason = UpdateItemFailedReason.DeleteLocalFileFailed;
                    }
                    finally
                    {
                        if (db != null)
                            db.watcher.ClearSyncingFile();
                    }
                }
                // An entry whose flag is none of Created, Changed or Deleted leaves isSuccess
                // false with reason None, which ends the run.
                if (curUpdateItem.FileChangedFlage == WatcherChangeTypes.Created || curUpdateItem.FileChangedFlage == WatcherChangeTypes.Changed)
                {
                    if (curSyncEachItem == SyncTaskItem.Contact || curSyncEachItem == SyncTaskItem.Calendar)
                    {
                        var ext = (curSyncEachItem == SyncTaskItem.Contact) ? ".vcf" : ".vcs";
                        isSuccess = WorkSpaceViewModel.clientNetWork.SendData(
                        curUpdateItem.itemPath + ext,
                        Path.Combine(getLocalPathByTaskItem(curSyncEachItem), curUpdateItem.itemPath + ext)
                            , curSyncEachItem, SyncNetWork.FileOPMode.DownLoad);
                    }
                    else
                    {
                        // The target path is marked as the sync's own so the watcher ignores the
                        // download; the mark is cleared in std_DestUpdateTableItemCompleteEvent.
                        DataBase db = LocalDataSourceCol.First(c => c.watchType == curSyncEachItem);
                        if (db != null)
                        {
                            db.watcher.SetSyncingFile(Path.Combine(getLocalPathByTaskItem(curSyncEachItem), curUpdateItem.itemPath));
                        }
                        // From here on, a failure leaves the backup in TempFolder for
                        // RestoreFromTempFile to put back when the run ends.
                        isNeedRestore = true;
                        if (MoveUpdateItemToTmpFile())
                        {
                            isSuccess = WorkSpaceViewModel.clientNetWork.SendData(curUpdateItem.itemPath
                        , Path.Combine(getLocalPathByTaskItem(curSyncEachItem), curUpdateItem.itemPath)
                        , curSyncEachItem, SyncNetWork.FileOPMode.DownLoad);
                        }
                        else
                        {
                            reason = UpdateItemFailedReason.MoveUpdateItemFailed;
                        }
                    }
                }
            }

            // SyncEndExecute calls CancelAsync when the run ends mid-transfer; the result is then
            // dropped and the backup kept for restore.
            if (worker != null && worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            // Only a successful download that moved a file aside discards the backup.
            if (isSuccess && isNeedRestore)
            {
                RemoveTempFile();
            }

            e.Result = new object[] { isSuccess, reason };

            return;
        }

        /// <summary>
        /// Synchronous form of the same decisions, reporting failures itself: a path outside the
        /// folder ends the run immediately, a local deletion in a file category counts as success
        /// without asking the server, and no backup or watcher mark is used.
        /// </summary>
        private void ExecuteCurUpdateItem()
        {

            bool isSuccess = false;
            bool ExceptionOccur = false;
            if (!IsInsideLocalPath(curSyncEachItem, curUpdateItem.itemPath))
            {
                CurSyncTaskState = SyncTaskState.SyncComplete;
                WorkSpaceViewModel.clientNetWork.SendErrorMessage(serverDevice.DeviceGUID, (ushort)MultiLanguage.DataProvider.QueryData.ClientFileChangedSyncInterrupted, (String.IsNullOrEmpty(curUpdateItem.detail) ? curUpdateItem.itemPath : curUpdateItem.detail));
                return;
            }
            if (curUpdateItem.deviceShortID == LocalSyncMetaData._deviceShortID)
            {
                if (curUpdateItem.FileChangedFlage == WatcherChangeTypes.Created || curUpdateItem.FileChangedFlage == WatcherChangeTypes.Changed)
                {
                    if (curSyncEachItem == SyncTaskItem.Contact || curSyncEachItem == SyncTaskItem.Calendar)
                    {
                        var ext = (curSyncEachItem == SyncTaskItem.Contact) ? ".vcf" : ".vcs";
                        isSuccess = WorkSpaceViewModel.clientNetWork.SendData(
                        curUpdateItem.itemPath + ext,
                        Path.Combine(getLocalPathByTaskItem(curSyncEachItem), curUpdateItem.itemPath + ext)
                            , curSyncEachItem, SyncNetWork.FileOPMode.Upload);
                    }
                    else
                    {
                        isSuccess = WorkSpaceViewModel.clientNetWork.SendData(curUpdateItem.itemPath
                       , Path.Combine(getLocalPathByTaskItem(curSyncEachItem), curUpdateItem.itemPath)
                       , curSyncEachItem, SyncNetWork.FileOPMode.Upload);
                    }
                }
                if (curUpdateItem.FileChangedFlage == WatcherChangeTypes.Deleted)
                {
                    if (curSyncEachItem == SyncTaskItem.Contact || curSyncEachItem == SyncTaskItem.Calendar)
                    {
                        var ext = (curSyncEachItem == SyncTaskItem.Contact) ? ".vcf" : ".vcs";
                        isSuccess = WorkSpaceViewModel.clientNetWork.SendData(
                        curUpdateItem.itemPath + ext,
                        Path.Combine(getLocalPathByTaskItem(curSyncEachItem), curUpdateItem.itemPath + ext)
                            , curSyncEachItem, SyncNetWork.FileOPMode.Delete);
                    }
                    else
                    {
                        isSuccess = true;
                    }
                }
            }
            else
            {
                if (curUpdateItem.FileChangedFlage == WatcherChangeTypes.Deleted)
                {
                    try
                    {
                        isSuccess = true;
                        if (File.Exists(Path.Combine(getLocalPathByTaskItem(curSyncEachItem), curUpdateItem.itemPath)))
                        {
                            File.Delete(Path.Combine(getLocalPathByTaskItem(curSyncEachItem), curUpdateItem.itemPath));
                        }
                    }
                    catch
                    {
                        // An exception here selects the FileChangedForErrorSrc message below
                        // instead of the interrupted-sync one.
                        ExceptionOccur = true;
                    }
                }
                if (curUpdateItem.FileChangedFlage == WatcherChangeTypes.Created || curUpdateItem.FileChangedFlage == WatcherChangeTypes.Changed)
                {
                    if (curSyncEachItem == SyncTaskItem.Contact || curSyncEachItem == SyncTaskItem.Calendar)
                    {
                        var ext = (curSyncEachItem == SyncTaskItem.Contact) ? ".vcf" : ".vcs";
                        isSuccess = WorkSpaceViewModel.clientNetWork.SendData(
                        curUpdateItem.itemPath + ext,
                        Path.Combine(getLocalPathByTaskItem(curSyncEachItem), curUpdateItem.itemPath + ext)
                            , curSyncEachItem, SyncNetWork.FileOPMode.DownLoad);
                    }
                    else
                    {
                        isSuccess = WorkSpaceViewModel.clientNetWork.SendData(curUpdateItem.itemPath
                       , Path.Combine(getLocalPathByTaskItem(curSyncEachItem), curUpdateItem.itemPath)
                       , curSyncEachItem, SyncNetWork.FileOPMode.DownLoad);
                    }
                }
            }
            if (isSuccess)
            {
                std_DestUpdateTableItemCompleteEvent(syncTaskDevice, new EventArgs());
            }
            else
            {
                CurSyncTaskState = SyncTaskState.SyncComplete;
                if (!ExceptionOccur)
                {
                    WorkSpaceViewModel.clientNetWork.SendErrorMessage(serverDevice.DeviceGUID, (ushort)MultiLanguage.DataProvider.QueryData.ClientFileChangedSyncInterrupted, (String.IsNullOrEmpty(curUpdateItem.detail) ? curUpdateItem.itemPath : curUpdateItem.detail));
                }
                else
                {
                    WorkSpaceViewModel.clientNetWork.SendErrorMessage(serverDevice.DeviceGUID, (ushort)MultiLanguage.DataProvider.QueryData.FileChangedForErrorSrc, (String.IsNullOrEmpty(curUpdateItem.detail) ? curUpdateItem.itemPath : curUpdateItem.detail) + MultiLanguage.DataProvider.GetTranslatedStr(DataProvider.QueryData.ExecuteError));
                }
            }

        }

        /// <summary>
        /// Finishes one applied entry on the source side: clears the watcher mark left by a
        /// download, updates the source's metadata, advances the index and progress and tells the
        /// device; the next entry is sent from std_ServerUpdateTableItemCompleteEvent.
        /// </summary>
        private void std_DestUpdateTableItemCompleteEvent(object sender, EventArgs e) // SendDestUpdateTableCount(M5)로 준 updatetable의 총갯수를 메세지 M6으로 받은 Item개수만큼 
        {
            // Only remote creations and changes set the watcher mark in DoWork, so only they clear
            // it here.
            if (curUpdateItem.deviceShortID != LocalSyncMetaData._deviceShortID)
            {
                if (curUpdateItem.FileChangedFlage == WatcherChangeTypes.Created || curUpdateItem.FileChangedFlage == WatcherChangeTypes.Changed)
                {
                    DataBase db = LocalDataSourceCol.First(c => c.watchType == curSyncEachItem);
                    if (db != null)
                    {
                        db.watcher.ClearSyncingFile();
                    }
                }
            }

            if (curSyncEachItem != SyncTaskItem.None)
                if (LocalDataSourceCol.Count != 0)
                {
                    // First throws when no source matches the category.
                    DataBase db = LocalDataSourceCol.First(c => c.watchType == curSyncEachItem);
                    if (db != null)
                    {
                        db.UpdateMetadata(curUpdateItem);


                        curUpdateItemIndex++;
                        InitFolder = MultiLanguage.DataProvider.GetTranslatedStr(SyncTaskDevice.GetQueryData(curSyncEachItem));
                        // Convert.ToInt32 rounds halves to even: 5 of 8 items gives 62.5, shown as
                        // 62, and 3 of 8 gives 37.5, shown as 38.
                        InitProgress = Convert.ToInt32(((double)curUpdateItemIndex / (double)FinalUpdateTable[curSyncEachItem].Count) * 100);
                        syncTaskDevice.DestUpdateItemExecuteComplete();

                    }
                }
        }

        /// <summary>
        /// The server finished its part of the item: the per-item subscriptions are removed, the
        /// server leaves the awaited set, and the next entry is sent once nothing is pending.
        /// </summary>
        private void std_ServerUpdateTableItemCompleteEvent(object sender, EventArgs e)
        {
            SyncTaskDeviceClient target = sender as SyncTaskDeviceClient;
            target.ServerUpdateTableItemCompleteEvent -= new EventHandler(std_ServerUpdateTableItemCompleteEvent);
            syncTaskDevice.remoteDeleteFileCompleted -= new EventHandler<UpdateMergeEntryEventArgs>(syncTaskDevice_remoteDeleteFileCompleted);
            syncTaskDevice.remoteUploadFilePrepared -= new EventHandler<UpdateMergeEntryEventArgs>(syncTaskDevice_remoteUploadFilePrepared);
            if (PreDestSyncDataDevices.Contains(target.DeviceGUID))
            {
                PreDestSyncDataDevices.Remove(target.DeviceGUID);
            }
            if (PreDestSyncDataDevices.Count == 0)
            {
                Console.WriteLine("Recieve M21 will send M7");
                SendEachItemToSyncDataDevice();
            }
        }

        /// <summary>
        /// Local root folder per category: fixed Contact and Calendar folders under the common
        /// documents folder, the user's Favorites folder, the configured paths for media and sync
        /// folder, and an empty string otherwise.
        /// </summary>
        private String getLocalPathByTaskItem(SyncTaskItem sti)
        {
            String myDocument = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments);

            switch (sti)
            {
                case SyncTaskItem.Contact:
                    return System.IO.Path.Combine(myDocument, @"PELRAVEL//DataSync//Contact");
                case SyncTaskItem.Calendar:
                    return System.IO.Path.Combine(myDocument, @"PELRAVEL//DataSync//Calendar");
                case SyncTaskItem.MyFavorite:
                    return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Favorites);

                case SyncTaskItem.Music:
                    return clientModel.MusicPath;

                case SyncTaskItem.Picture:
                    return clientModel.PhotoPath;

                case SyncTaskItem.Video:
                    return clientModel.VideoPath;

                case SyncTaskItem.Document:
                    return clientModel.SyncFolderPath;

                default:
                    return String.Empty;
            }
        }


        /// <summary>
        /// Checks that itemPath stays inside the category's folder; an empty root falls back to the
        /// current directory, and any path exception counts as outside.
        /// </summary>
        private bool IsInsideLocalPath(SyncTaskItem sti, String itemPath)
        {
            try
            {
                String basePath = getLocalPathByTaskItem(sti);
                String root = Path.GetFullPath(String.IsNullOrEmpty(basePath) ? "." : basePath);
                // The trailing separator stops a sibling with the same prefix from passing: with
                // root "C:\Music\", "C:\Music2\a.mp3" fails the prefix test.
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    root += Path.DirectorySeparatorChar;
                // GetFullPath resolves ".." and a rooted itemPath replaces the root in Combine, so
                // root "C:\Music\" with "..\Other\a.mp3" gives "C:\Other\a.mp3" and is rejected.
                String full = Path.GetFullPath(Path.Combine(root, itemPath));
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Destination side: the source announced a category's entry count; the sender is that task
        /// item, and progress restarts at 0.
        /// </summary>
        private void RecieveSourceUpdateTableCountEventHandler(object sender, EventArgs e)
        {
            if (CurSyncTaskState != SyncTaskState.SyncEachItem)
                CurSyncTaskState = SyncTaskState.SyncEachItem;
            InitFolder = MultiLanguage.DataProvider.GetTranslatedStr(SyncTaskDevice.GetQueryData((SyncTaskItem)sender));
            InitProgress = 0;
        }

        /// <summary>
        /// Destination side: an entry has been applied, so the source's metadata is updated and the
        /// watcher mark cleared; progress is the applied count over the announced count, so 3 of 4
        /// shows 75, and the category's sync time is stamped when the two match.
        /// </summary>
        public void RecieveUpdateMergeEntryEventHandler(object sender, UpdateMergeEntryEventArgs e)
        {

            if (CurSyncTaskState != SyncTaskState.SyncEachItem)
                CurSyncTaskState = SyncTaskState.SyncEachItem;


            // First throws when no source of this type takes part in the run.
            DataBase db = this.LocalDataSourceCol.First(c => c.watchType == e.syncTaskItem);
            db.UpdateMetadata(e.mergeDataEntry);
            db.watcher.ClearSyncingFile();
            SyncTaskDeviceClient syncTaskDevice = this.syncTaskDevice;
            InitFolder = MultiLanguage.DataProvider.GetTranslatedStr(SyncTaskDevice.GetQueryData(e.syncTaskItem));
            InitProgress =
                Convert.ToInt32(((double)syncTaskDevice.SourceFinalSyncUpdateDict[e.syncTaskItem].Count / (double)syncTaskDevice.curDestFinalSyncUpdateCount) * 100);
            if (syncTaskDevice.SourceFinalSyncUpdateDict[e.syncTaskItem].Count == syncTaskDevice.curDestFinalSyncUpdateCount)
            {
                switch (e.syncTaskItem)
                {
                    case SyncTaskItem.Contact:
                        clientModel.ContactSyncTime = DateTime.Now;
                        break;
                    case SyncTaskItem.Calendar:
                        clientModel.CalendarSyncTime = DateTime.Now;
                        break;
                    case SyncTaskItem.MyFavorite:
                        clientModel.MyFavoriteSyncTime = DateTime.Now;
                        break;
                    case SyncTaskItem.Music:
                        clientModel.MusicSyncTime = DateTime.Now;
                        break;
                    case SyncTaskItem.Picture:
                        clientModel.PhotoSyncTime = DateTime.Now;
                        break;
                    case SyncTaskItem.Video:
                        clientModel.VideoSyncTime = DateTime.Now;
                        break;
                    case SyncTaskItem.Document:
                        clientModel.SyncFolderSyncTime = DateTime.Now;
                        break;
                }
            }
        }

        /// <summary>
        /// Worker for the entry the destination side must apply; replaced for each entry.
        /// </summary>
        BackgroundWorker DestinationFTPExecuteBW = null;
        /// <summary>
        /// The sender and arguments are packed into one array because RunWorkerAsync takes a single
        /// argument.
        /// </summary>
        private void RecieveUpdateMergeEntryExecuteEventHandler(object sender, UpdateMergeEntryEventArgs e)
        {
            object[] obj = new object[2] { sender, e };
            DestinationFTPExecuteBW = new BackgroundWorker();
            DestinationFTPExecuteBW.WorkerSupportsCancellation = true;
            DestinationFTPExecuteBW.DoWork += new DoWorkEventHandler(DestinationFTPExecuteBW_DoWork);
            DestinationFTPExecuteBW.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DestinationFTPExecuteBW_RunWorkerCompleted);
            DestinationFTPExecuteBW.RunWorkerAsync(obj);
        }

        /// <summary>
        /// Applies one entry on the destination side: after the folder check, the sender selects
        /// delete, download or upload, and contact and calendar items get their .vcf or .vcs
        /// suffix.
        /// </summary>
        private void DestinationFTPExecuteBW_DoWork(object sender1, DoWorkEventArgs eve)
        {
            object[] obj = eve.Argument as object[];
            object sender = obj[0];
            UpdateMergeEntryEventArgs e = obj[1] as UpdateMergeEntryEventArgs;
            // A path outside the category's folder fails as a transfer failure, not as a failed
            // delete.
            if (!IsInsideLocalPath(e.syncTaskItem, e.mergeDataEntry.itemPath))
            {
                eve.Result = new object[] { false, false, e };
                return;
            }

            SyncNetWork.FileOPMode m = SyncNetWork.FileOPMode.DownLoad;
            // The sender encodes the operation: null means a local delete, true (M8) a download of
            // the server's file and false (M9) an upload.
            if (sender == null) m = SyncNetWork.FileOPMode.Delete;
            else if ((bool)sender) m = SyncNetWork.FileOPMode.DownLoad;
            else m = SyncNetWork.FileOPMode.Upload;

            bool ret = false;
            bool deleteFailed = false;
            // As on the source side, the file is marked as the sync's own, so that the watcher
            // does not take its delete or download for a user change and interrupt the run.
            LocalDataSourceCol.First(c => c.watchType == e.syncTaskItem).watcher.SetSyncingFile(Path.Combine(getLocalPathByTaskItem(e.syncTaskItem), e.mergeDataEntry.itemPath));
            if (m == SyncNetWork.FileOPMode.Delete)
            {
                try
                {
                    // ret is set before the delete, so an already missing file counts as success.
                    // deleteFailed marks that the delete threw, which selects the FileChangedForErrorSrc
                    // message.
                    ret = true;
                    if (File.Exists(Path.Combine(getLocalPathByTaskItem(e.syncTaskItem), e.mergeDataEntry.itemPath)))
                    {
                        File.Delete(Path.Combine(getLocalPathByTaskItem(e.syncTaskItem), e.mergeDataEntry.itemPath));
                    }
                }
                catch (Exception ex)
                {
                    deleteFailed = true;
                }
            }
            else if (e.syncTaskItem == SyncTaskItem.Calendar || e.syncTaskItem == SyncTaskItem.Contact)
            {
                var ext = (e.syncTaskItem == SyncTaskItem.Contact) ? ".vcf" : ".vcs";
                ret = WorkSpaceViewModel.clientNetWork.SendData(e.mergeDataEntry.itemPath + ext,
                  Path.Combine(getLocalPathByTaskItem(e.syncTaskItem), e.mergeDataEntry.itemPath + ext), e.syncTaskItem, m);
            }
            else
            {
                ret = WorkSpaceViewModel.clientNetWork.SendData(e.mergeDataEntry.itemPath,
                  Path.Combine(getLocalPathByTaskItem(e.syncTaskItem), e.mergeDataEntry.itemPath), e.syncTaskItem, m);
            }

            // A run ended during the transfer discards this result.
            if (DestinationFTPExecuteBW.CancellationPending)
            {
                eve.Cancel = true;
                return;
            }
            eve.Result = new object[] { ret, deleteFailed, e };
        }

        /// <summary>
        /// Success tells the device the entry was applied; failure ends the run first and then
        /// reports the item, choosing the message by whether a local delete threw.
        /// </summary>
        private void DestinationFTPExecuteBW_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs eve)
        {
            if (eve.Cancelled)
            {
                return;
            }

            object[] retObject = eve.Result as object[];
            bool result = (bool)retObject[0];
            bool deleteFailed = (bool)retObject[1];
            UpdateMergeEntryEventArgs e = retObject[2] as UpdateMergeEntryEventArgs;

            if (result)
            {
                syncTaskDevice.SourceUpdateItemExecuteComplete();
            }
            else
            {
                CurSyncTaskState = SyncTaskState.SyncComplete;
                if (!deleteFailed)
                {
                    WorkSpaceViewModel.clientNetWork.SendErrorMessage(serverDevice.DeviceGUID, (ushort)MultiLanguage.DataProvider.QueryData.ClientFileChangedSyncInterrupted, (String.IsNullOrEmpty(e.mergeDataEntry.detail) ? e.mergeDataEntry.itemPath : e.mergeDataEntry.detail));
                    return;
                }
                else
                {
                    WorkSpaceViewModel.clientNetWork.SendErrorMessage(serverDevice.DeviceGUID, (ushort)MultiLanguage.DataProvider.QueryData.FileChangedForErrorSrc, (String.IsNullOrEmpty(e.mergeDataEntry.detail) ? e.mergeDataEntry.itemPath : e.mergeDataEntry.detail) + MultiLanguage.DataProvider.GetTranslatedStr(DataProvider.QueryData.ExecuteError));
                }
            }
        }

        /// <summary>
        /// Synchronous form of the destination worker, reporting its own result and without the
        /// watcher mark.
        /// </summary>
        private void DestinationFTPExecute(object obj)
        {
            object[] objS = obj as object[];
            object sender = objS[0];
            UpdateMergeEntryEventArgs e = objS[1] as UpdateMergeEntryEventArgs;
            if (!IsInsideLocalPath(e.syncTaskItem, e.mergeDataEntry.itemPath))
            {
                CurSyncTaskState = SyncTaskState.SyncComplete;
                WorkSpaceViewModel.clientNetWork.SendErrorMessage(serverDevice.DeviceGUID, (ushort)MultiLanguage.DataProvider.QueryData.ClientFileChangedSyncInterrupted, (String.IsNullOrEmpty(e.mergeDataEntry.detail) ? e.mergeDataEntry.itemPath : e.mergeDataEntry.detail));
                return;
            }

            SyncNetWork.FileOPMode m = SyncNetWork.FileOPMode.DownLoad;
            if (sender == null) m = SyncNetWork.FileOPMode.Delete;
            else if ((bool)sender) m = SyncNetWork.FileOPMode.DownLoad;
            else m = SyncNetWork.FileOPMode.Upload;

            bool ret = false;
            bool deleteFailed = false;
            if (m == SyncNetWork.FileOPMode.Delete)
            {
                try
                {
                    ret = true;
                    if (File.Exists(Path.Combine(getLocalPathByTaskItem(e.syncTaskItem), e.mergeDataEntry.itemPath)))
                    {
                        File.Delete(Path.Combine(getLocalPathByTaskItem(e.syncTaskItem), e.mergeDataEntry.itemPath));
                    }
                }
                catch (Exception ex)
                {
                    deleteFailed = true;
                }
            }
            else if (e.syncTaskItem == SyncTaskItem.Calendar || e.syncTaskItem == SyncTaskItem.Contact)
            {
                var ext = (e.syncTaskItem == SyncTaskItem.Contact) ? ".vcf" : ".vcs";
                ret = WorkSpaceViewModel.clientNetWork.SendData(e.mergeDataEntry.itemPath + ext,
                  Path.Combine(getLocalPathByTaskItem(e.syncTaskItem), e.mergeDataEntry.itemPath + ext), e.syncTaskItem, m);
            }
            else
            {
                ret = WorkSpaceViewModel.clientNetWork.SendData(e.mergeDataEntry.itemPath,
                  Path.Combine(getLocalPathByTaskItem(e.syncTaskItem), e.mergeDataEntry.itemPath), e.syncTaskItem, m);
            }

            if (ret)
            {
                syncTaskDevice.SourceUpdateItemExecuteComplete();
            }
            else
            {
                CurSyncTaskState = SyncTaskState.SyncComplete;
                if (!deleteFailed)
                {
                    WorkSpaceViewModel.clientNetWork.SendErrorMessage(serverDevice.DeviceGUID, (ushort)MultiLanguage.DataProvider.QueryData.ClientFileChangedSyncInterrupted, (String.IsNullOrEmpty(e.mergeDataEntry.detail) ? e.mergeDataEntry.itemPath : e.mergeDataEntry.detail));
                    return;
                }
                else
                {
                    WorkSpaceViewModel.clientNetWork.SendErrorMessage(serverDevice.DeviceGUID, (ushort)MultiLanguage.DataProvider.QueryData.FileChangedForErrorSrc, (String.IsNullOrEmpty(e.mergeDataEntry.detail) ? e.mergeDataEntry.itemPath : e.mergeDataEntry.detail) + MultiLanguage.DataProvider.GetTranslatedStr(DataProvider.QueryData.ExecuteError));
                }

            }
        }

        /// <summary>
        /// Device callback when the other side reports the run finished: watchers restart, each
        /// source's data is written to the debug folder and the run closes through the state
        /// setter.
        /// </summary>
        private void syncCompleteEventHandler()
        {
            Console.WriteLine("Finish Sync");

            String debugDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments);
            debugDir = System.IO.Path.Combine(debugDir, @"PELRAVEL//DataSync//Debug");
            if (!Directory.Exists(debugDir))
                Directory.CreateDirectory(debugDir);

            foreach (DataBase db in LocalDataSourceCol)
            {
                db.watcher.OnSyncInterrupt -= new Watcher.dlg_OnSyncInterrupt(watcher_OnSyncInterrupt);
                db.BeginWatcher();
                //print temp file
                db.data.PrintData(System.IO.Path.Combine(debugDir, db.watchType.ToString() + ".txt"));

            }

            CurSyncTaskState = SyncTaskState.SyncComplete;

        }

        /// <summary>
        /// Device callback telling whether deletions should be shown to the user first; it also
        /// gates IsShowDeleteTable.
        /// </summary>
        private bool isDeleteNotifyEventHandler()
        {
            return clientModel.NotifyOnDelete;
        }

        /// <summary>
        /// Teardown run whenever the state becomes SyncComplete: workers are stopped, handlers
        /// removed, transfers stopped, any moved file restored, watchers restarted and dialogs
        /// hidden; nothing is torn down while LocalSyncMetaData is null.
        /// </summary>
        private void SyncEndExecute()  //싱크가 모두 끝나고 나서
        {
            if (LocalSyncMetaData == null)
                return;

            // The completion handler is detached before cancelling, so the cancelled worker cannot
            // report into a finished run.
            if (ExecuteCurUpdateItemBW != null && ExecuteCurUpdateItemBW.IsBusy)
            {
                ExecuteCurUpdateItemBW.RunWorkerCompleted -= ExecuteCurUpdateItemBW_RunWorkerCompleted;
                ExecuteCurUpdateItemBW.CancelAsync();
            }
            if (DestinationFTPExecuteBW != null && DestinationFTPExecuteBW.IsBusy)
            {
                DestinationFTPExecuteBW.CancelAsync();
            }
            // The Outlook workers are cancelled and their handlers removed for each of the contact
            // and calendar sources that exists.
            if (LocalSyncMetaData.ContactDataSource != null)
            {
                if (LocalSyncMetaData.ContactDataSource.localUpdateDataCollWorker.IsBusy)
                {
                    LocalSyncMetaData.ContactDataSource.localUpdateDataCollWorker.CancelAsync();
                }
                if (isSource)
                    LocalSyncMetaData.ContactDataSource.localUpdateDataCollWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(syncTaskDevice.SourceOutLookDataCollCompleted);
                else
                    LocalSyncMetaData.ContactDataSource.localUpdateDataCollWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(syncTaskDevice.DestinationOutLookDataCollCompleted);
            }
            if (LocalSyncMetaData.CalendarDataSource != null)
            {
                if (LocalSyncMetaData.CalendarDataSource.localUpdateDataCollWorker.IsBusy)
                {
                    LocalSyncMetaData.CalendarDataSource.localUpdateDataCollWorker.CancelAsync();
                }
                if (isSource)
                    LocalSyncMetaData.CalendarDataSource.localUpdateDataCollWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(syncTaskDevice.SourceOutLookDataCollCompleted);
                else
                    LocalSyncMetaData.CalendarDataSource.localUpdateDataCollWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(syncTaskDevice.DestinationOutLookDataCollCompleted);
            }

            // The device ends its own part before its receive handlers are removed.
            syncTaskDevice.SyncEndExecute();

            syncTaskDevice.removeRecieveEventHandler(isSource);
            syncTaskDevice.CollectDestinationDataCompleteEvent -= CollectDestinationDataCompleteEventHandler;
            if (!isSource)
            {
                syncTaskDevice.updateMergeEntryEvent -= RecieveUpdateMergeEntryEventHandler;
                syncTaskDevice.updateMergeEntryExecuteEvent -= RecieveUpdateMergeEntryExecuteEventHandler;
                syncTaskDevice.recieveSourceUpdateTableCountEvent -= RecieveSourceUpdateTableCountEventHandler;
            }
            else
            {
                syncTaskDevice.DestUpdateTableStateOKEvent -= std_DestUpdateTableStateOKEvent;
            }
            // Transfers are stopped before the restore below, so the restore runs after no more
            // data is written by the transfer.
            WorkSpaceViewModel.clientNetWork.StopFTP();
            // TempFile로 복구작업 시도
            RestoreFromTempFile();


            // The interrupt handler is removed before watching resumes, so edits after the run do
            // not trigger it.
            if (LocalDataSourceCol != null)
            {
                foreach (DataBase db in LocalDataSourceCol)
                {
                    db.watcher.OnSyncInterrupt -= new Watcher.dlg_OnSyncInterrupt(watcher_OnSyncInterrupt);
                    db.BeginWatcher();
                }
            }
            if (LocalDataSourceCol != null)
                LocalDataSourceCol.Clear();
            // All sync dialogs are hidden so the next run starts from a clean view.
            IsShowPassword = false;
            IsShowConflictTable = false;
            IsShowDeleteTable = false;
        }

        /// <summary>
        /// Converts the command parameter with Convert.ToBoolean: true enters Setting and anything
        /// false returns to Idle.
        /// </summary>
        void SettingStateChanged(object param)
        {
            bool isSetting = Convert.ToBoolean(param);
            CurSyncServerState = isSetting ? SyncState.Setting : SyncState.Idle;
        }

        /// <summary>
        /// Dismisses a pending error before applying the requested state: a message marked by
        /// ErrorMsgPair ends the run, a server-interrupted or server-busy message ends it and marks
        /// the client offline, and any other message is just cleared.
        /// </summary>
        void stateChange(object param)
        {
            SyncState ss = (SyncState)param;
            if (IsServerConfFail)
            {
                IsServerConfFail = false;
                if (ErrorMsg == ErrorMsgPair)
                {
                    ErrorMsg = string.Empty;
                    ErrorMsgPair = string.Empty;
                    CurSyncTaskState = SyncTaskState.SyncComplete;
                }
                else if (ErrorMsg == MultiLanguage.DataProvider.GetTranslatedStr(DataProvider.QueryData.ServerFileChangedSyncInterrupted)
                    || ErrorMsg == MultiLanguage.DataProvider.GetTranslatedStr(DataProvider.QueryData.ServerBusy))
                {
                    ErrorMsg = string.Empty;
                    ErrorMsgPair = string.Empty;
                    CurSyncTaskState = SyncTaskState.SyncComplete;
                    IsOnline = false;
                }
                ErrorMsg = string.Empty;
            }
            CurSyncServerState = ss;
        }

        void IsConfValid()
        {
        }

        /// <summary>
        /// Restarts the shared network connection.
        /// </summary>
        void ReconnectCMDExecute()
        {
            WorkSpaceViewModel.clientNetWork.Restart();
        }

        /// <summary>
        /// Closes the password prompt; only a true result tells the server the password was
        /// accepted and moves the run into data collection, while false leaves the run where it
        /// was.
        /// </summary>
        void PsOkCMDExecute(object param)
        {
            IsShowPassword = false;
            if ((bool)param == true)
            {
                WorkSpaceViewModel.clientNetWork.PassWordOK(serverDevice.DeviceGUID, (bool)param);
                CurSyncTaskState = SyncTaskState.CollectDestinationData;
            }
        }

        /// <summary>
        /// The state change runs the teardown before the server is told the client cancelled.
        /// </summary>
        void SyncCancelCMDExecute()
        {
            CurSyncTaskState = SyncTaskState.SyncComplete;
            WorkSpaceViewModel.clientNetWork.SendErrorMessage(serverDevice.DeviceGUID, (UInt16)MultiLanguage.DataProvider.QueryData.SyncCancleByClient, String.Empty);
        }

        /// <summary>
        /// Forgets the bound server, the stored client ID and the automatic startup; serverDevice
        /// and the current state are left as they are.
        /// </summary>
        void RemoveBindCMDExecute()
        {
            clientModel.Server = null;
            SyncLauncherLibrary.SettingHelper.ClearClientID();
            SyncLauncherLibrary.Helper.AutoStartupHelper.DisableClientAutoStartup();
        }

        /// <summary>
        /// Starts a run from Idle, making this client the source when the server accepts; the
        /// switches are passed in the order contact, calendar, favorites, music, photo, video, sync
        /// folder.
        /// </summary>
        void SyncTask(object param)
        {
            if (CurSyncServerState != SyncState.Idle)
                return;
            // Sync is set before the request, so SyncCommand is disabled while the request is in
            // flight.
            CurSyncServerState = SyncState.Sync;

            if (WorkSpaceViewModel.clientNetWork.BeginSync(serverDevice.DeviceGUID, true, new SyncNetWork.RecieveSyncRequestEventArgs(serverDevice.DeviceGUID, true, clientModel.IsContactSync, clientModel.IsCalendarSync, clientModel.IsMyFavoriteSync, clientModel.IsMusicSync, clientModel.IsPhotoSync, clientModel.IsVideoSync, clientModel.IsSyncFolderSync)) == true)
            {
                isSource = true;
                InitFolder = string.Empty;
                ErrorMsg = string.Empty;
                ErrorMsgPair = string.Empty;
                CurSyncTaskState = SyncTaskState.CollectDestinationData;
            }
            else
            {
                // A refused request returns to Idle and shows the server-busy message without
                // ErrorMsgPair, which stateChange handles through its server-busy branch.
                CurSyncServerState = SyncState.Idle;
                ErrorMsg = MultiLanguage.DataProvider.GetTranslatedStr(DataProvider.QueryData.ServerBusy);
                IsServerConfFail = true;
            }

        }

        /// <summary>
        /// The server's configuration reply: when it is not ready, an error is shown; otherwise the
        /// server's policies are copied to the device and the password step is either shown or
        /// passed at once.
        /// </summary>
        void clientNetWork_RecieveServerConfEvent(object sender, SyncNetWork.MachineStateEventArgs e)
        {
            if (!e.IsReady)
            {
                CurSyncTaskState = SyncTaskState.None;
                ErrorMsg = "Server " + "Configuration is not Completed !";
                IsServerConfFail = true;
            }
            else
            {
                syncTaskDevice.ContactPolicy = e.ContactSyncPolicy;
                syncTaskDevice.CalendarPolicy = e.CalendarSyncPolicy;
                syncTaskDevice.MyFavoritePolicy = e.MyFavoritePolicy;
                syncTaskDevice.MusicPolicy = e.MusicSyncPolicy;
                syncTaskDevice.PhotoPolicy = e.PhotoSyncPolicy;
                syncTaskDevice.VideoPolicy = e.VideoSyncPolicy;
                syncTaskDevice.SyncFolderPolicy = e.SyncFolderSyncPolicy;
                Password = e.Password;



                // With a password in use the run waits in state None until PsOkCMD is confirmed;
                // without one the acceptance path runs immediately.
                if (e.IsUsedPW)
                {
                    IsShowPassword = e.IsUsedPW;
                    CurSyncTaskState = SyncTaskState.None;
                }
                else
                {
                    PsOkCMDExecute(true);
                }
            }

        }

        /// <summary>
        /// The server's group info completes matching: a device is created from the GUID and
        /// version number, names and online state are stored, local folders created and the MAC
        /// address saved.
        /// </summary>
        private void clientNetWork_ReceiveGroupInfoEvent(object sender, SyncNetWork.ReceiveGroupInfoEventArgs e)
        {

            SyncDevice sd = SyncDevice.CreateDevice(e.Guid, (PlatformType)e.VersionNo);
            clientModel.DeviceName = e.DeviceName;
            clientModel.GroupName = e.GroupName;
            clientModel.Server = sd;

            sd.IsOnline = true;
            IsOnline = true;
            clientModel.CreatePath();
            serverDevice = sd;
            // The device client is created only when none exists, so its handlers are attached
            // once.
            if (syncTaskDevice == null)
            {
                syncTaskDevice = new SyncTaskDeviceClient(serverDevice);
                syncTaskDevice.CalendarSaveEventHandler += new EventHandler(syncTaskDevice_CalendarSaveEventHandler);
                syncTaskDevice.ContactSaveEventHandler += new EventHandler(syncTaskDevice_ContactSaveEventHandler);
                syncTaskDevice.OutLookErrorEventHandler += new EventHandler(syncTaskDevice_OutLookErrorEventHandler);

                syncTaskDevice.textUp = new SyncTaskDevice.TextUp(UpdateInitFolder);
            }
            // The pairing screen moves from the PIN code to the group name only if it is still
            // showing the PIN code.
            if (matchViewModel.CurMatchState == ClientMatchState.ShowPinCode)
            {
                matchViewModel.CurMatchState = ClientMatchState.ShowGroupName;
            }
            OnPropertyChanged("serverDevice");
            SyncLauncherLibrary.SettingHelper.SetMacAddress(e.MACAddress);
        }

        /// <summary>
        /// Routes a server error by state: during matching, early match states switch to
        /// ServerBusy; during a sync the translated code plus the server's text is shown and marked
        /// with ErrorMsgPair so dismissal ends the run.
        /// </summary>
        private void RecieveErrorMsg(object sender, SyncNetWork.ErrorEventArgs e)
        {
            Console.WriteLine("Error Msg : " + e.Message);
            if (CurSyncServerState == SyncState.Match)
            {
                // 매치과정에서의 에러메시지는 wm을 통해 전송된다.
                // 매치 초기에(wm보낼때까지) sock == null이기 때문에 완료된 이후에 받게 될 에러메시지는 WorkSpaceViewModel에서 MatchViewModel에 전달된다.
                // 혹은 Match 완료 직전에 에러메시지가 올 경우 MatchViewModel을 통해 전달된다.
                if ((matchViewModel.CurMatchState == ClientMatchState.Connecting
                    || matchViewModel.CurMatchState == ClientMatchState.ShowPinCode))
                {
                    matchViewModel.CurMatchState = ClientMatchState.ServerBusy;
                }
            }
            if (CurSyncServerState == SyncState.Sync)
            {
                InitFolder = string.Empty;
                ErrorMsg = MultiLanguage.DataProvider.GetTranslatedStr((DataProvider.QueryData)e.ErrorID) + e.Message;
                ErrorMsgPair = ErrorMsg;
                IsServerConfFail = true;
            }
        }
        /// <summary>
        /// Sets the flag before starting the search so the view shows it at once.
        /// </summary>
        void DiscoveryServerCMDExecute()
        {
            IsDiscovery = true;
            SvrDiscovery.Start();
        }
        /// <summary>
        /// Clears the flag and stops the search.
        /// </summary>
        void StopDiscoveryServerCMDExecute()
        {
            IsDiscovery = false;
            SvrDiscovery.Stop();
        }
        /// <summary>
        /// Forwards the discovery timeout to listeners of OnDiscoveryServerTimeout, if any.
        /// </summary>
        void OnDiscoveryTimeout()
        {
            if (OnDiscoveryServerTimeout != null)
            {
                OnDiscoveryServerTimeout();
            }


        }

        /// <summary>
        /// Failure reasons passed from ExecuteCurUpdateItemBW_DoWork to its completion handler;
        /// None covers every failure that is neither a failed local delete nor a failed move aside.
        /// </summary>
        enum UpdateItemFailedReason { None, DeleteLocalFileFailed, MoveUpdateItemFailed };

    }
}
