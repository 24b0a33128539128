/*
 * Sits between the server model, the network layer and the views of a sync server, and turns their
 * events into bindable state and commands. Incoming network events (group info, sync requests,
 * time-outs, offline notices, errors) and user commands (create group, start sync, confirm
 * password, confirm conflicts) all move one shared CurSyncServerState between Idle, Setting,
 * Match, Authenticate and Sync. Most of that state is mirrored to the current GroupViewModel. A
 * sync runs through syncTaskViewModel, whose CurSyncTaskState changes feed back here. Conflict
 * tables are built first, then delete tables, and SyncEndExecute tidies up once the task reports
 * SyncComplete. A background monitor thread holds back a client sync request until that group's
 * metadata watcher is no longer busy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using SyncModel;
using SyncModel.Server;
using SyncMetaData;
using SyncNetWork;
using MultiLanguage;
using SyncMetaData.Metadata;
using SyncLauncherLibrary;
using System.Threading;
using System.IO;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;


namespace SyncViewModel.Server
{
    /// <summary>
    /// One instance is built per ServerModel and subscribes to its group events and to the shared
    /// WorkSpaceViewModel.serverNetWork. It keeps the current group, the group bound to person info
    /// and the sync flow in step with those sources.
    /// </summary>
    public class MainPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Raised with the InitViewModel that is about to bind metadata for a newly matched group,
        /// so a view can show its progress.
        /// </summary>
        public delegate void dlg_OnPrepareMetaDataStart(InitViewModel initViewModel);
        public event dlg_OnPrepareMetaDataStart OnPrepareMetaDataStart;
        public delegate void dlg_OnPrepareMetaDataEnd();
        public event dlg_OnPrepareMetaDataEnd OnPrepareMetaDataEnd;
        /// <summary>
        /// Asks a subscriber to hand back the metadata of a group through the out parameter. With
        /// no subscriber, IsMetaDataUpdating treats the group as not busy.
        /// </summary>
        public delegate void dlg_TryGetMetaData(string groupName, out SyMetaData metadata);
        public event dlg_TryGetMetaData OnTryGetMetaData;

        private RecieveSyncRequestEventArgs LastSyncRequestArgs = null;//用于在subgroup在updating的时候，client发送syncrequst。当update结束，再次启动这个请求

        /// <summary>
        /// Background thread that runs Run() while a deferred sync request waits for a metadata
        /// update to finish. It is replaced by each StartMonitorThread call.
        /// </summary>
        private Thread TrdUpdatingMonitor;
        /// <summary>
        /// Loop flag polled by Run(). CloseMonitorThread clears it so the loop exits at its next
        /// check.
        /// </summary>
        private Boolean IsTrdRunning = true;
        /// <summary>
        /// The thread the constructor ran on. Its dispatcher is used to run conflictTableComplete,
        /// so ConflictTableCol is filled on that thread.
        /// </summary>
        private Thread curThread = null;
        private readonly ServerModel _serverModel;
        

        /// <summary>
        /// Accepts names of one or more characters that contain none of \ ? / * | &lt; &gt; : or a
        /// dot. For example "Home" matches, while "my.group" and an empty string do not.
        /// </summary>
        private static string groupNamePattern = @"^[^\\\\?/*|<>:.]+$";
        private static string[] InvalidPathString = { "aux", "com1", "com2", "prn", "con", "nul" };//Windows系统对名称有限制




        /// <summary>
        /// Wraps every existing group in a GroupViewModel and hooks both its device events to the
        /// same handler, because adding or deleting a device can change GroupNamesCol.
        /// CurGroupViewModel is assigned on each pass, so the last group enumerated ends up current
        /// if the setter's state check allows it.
        /// </summary>
        public MainPageViewModel(ServerModel sm)
            : base()
        {
            curThread=Thread.CurrentThread;
            this._serverModel = sm;
            GroupViewModel gvm;
            foreach (SyncGroup sg in sm.Groups.Values)
            {
                gvm = new GroupViewModel(sg);
                gvm.ChangeToSettingStateHandler += new EventHandler(gvm_ChangeToSettingStateHandler);
                SyncGroupCol.Add(gvm);
                sg.DeviceAdded += new EventHandler<DeviceEventArgs>(sg_DeviceAdded);
                sg.DeviceDeleted += new EventHandler<DeviceEventArgs>(sg_DeviceAdded);
                // Runs the PersonInfoBindingGroup setter, which also clears the flag on any group
                // flagged earlier in the loop.
                if (sg.IsPersonInfoBind)
                {
                    PersonInfoBindingGroup = gvm;
                }
                CurGroupViewModel = gvm;
            }
            sm.GroupAdded += new EventHandler<GroupEventArgs>(sm_GroupAdded);
            sm.GroupDeleted += new EventHandler<GroupEventArgs>(sm_GroupDeleted);
            matchViewModel = new MatchViewModel();
            syncTaskViewModel = new SyncTaskViewModel(this);
            syncTaskViewModel.conflictTableCompleteEvent += new EventHandler(syncTaskViewModel_conflictTableCompleteEvent);
            syncTaskViewModel.PropertyChanged += new PropertyChangedEventHandler(syncTaskViewModel_PropertyChanged);

            WorkSpaceViewModel.serverNetWork.ReceiveGroupInfoEvent += new EventHandler<ReceiveGroupInfoEventArgs>(serverNetWork_ReceiveGroupInfoEvent);
            WorkSpaceViewModel.serverNetWork.TimeOutEvent += new EventHandler<BasicEventArgs>(serverNetWork_TimeOutEvent);
            WorkSpaceViewModel.serverNetWork.RecieveSyncRequestEvent += new EventHandler<RecieveSyncRequestEventArgs>(serverNetWork_RecieveSyncRequestEvent);
            WorkSpaceViewModel.serverNetWork.RecieveM18Event += new EventHandler<BasicEventArgs>(RecieveDeviceOffLineEventHandler);
            WorkSpaceViewModel.serverNetWork.RecieveM16Event += new EventHandler<SyncNetWork.ErrorEventArgs>(RecieveErrorMsg);
        }

        /// <summary>
        /// Reacts only to task-state changes. SyncEachItem on the source side hides the conflict
        /// table. SyncComplete runs the server-side cleanup and returns to Idle.
        /// </summary>
        private void syncTaskViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurSyncTaskState")
            {
                System.Console.WriteLine("syncTaskViewModel_PropertyChanged");
                if (syncTaskViewModel.CurSyncTaskState == SyncTaskState.SyncEachItem && syncTaskViewModel.isSource)
                {
                    IsShowConflictTable = false;
                }
                if (syncTaskViewModel.CurSyncTaskState == SyncTaskState.SyncComplete)
                {
                    SyncEndExecute();
                    CurSyncServerState = SyncState.Idle;
                }
                // These two properties are computed from CurSyncTaskState and have no setters, so
                // the view is told to re-read them here.
                OnPropertyChanged("IsShowSyncInit");
                OnPropertyChanged("IsShowProgressDialog");
            }
        }

        #region SyncGroupCol
        ObservableCollection<GroupViewModel> _syncGroupCol;
        public ObservableCollection<GroupViewModel> SyncGroupCol
        {
            get
            {
                if (_syncGroupCol == null)
                    _syncGroupCol = new ObservableCollection<GroupViewModel>();
                return _syncGroupCol;
            }
        }
        /// <summary>
        /// Lists only groups with fewer than two devices, for example groups with 0 or 1 device but
        /// not 2. It builds a new collection on every read, so callers raise
        /// PropertyChanged("GroupNamesCol") whenever groups or devices change.
        /// </summary>
        public ObservableCollection<String> GroupNamesCol
        {
            get
            {
                IEnumerable<String> groupNames = SyncGroupCol.Where(gvm => gvm.Devices.Count < 2).Select(gvm => gvm.GroupName);
                return new ObservableCollection<string>(groupNames);
            }
        }
        #endregion

        #region PersonInfoBindingGroup
        private GroupViewModel _personInfoBindingGroup;
        public GroupViewModel PersonInfoBindingGroup
        {
            get
            {
                return _personInfoBindingGroup;
            }
            set
            {
                // Keeps at most one group flagged: the old group's IsPersonInfoBind is cleared
                // before the new one is set. Null clears the flag without setting another.
                if (_personInfoBindingGroup != value)
                {
                    if(_personInfoBindingGroup != null)
                        _personInfoBindingGroup.syncGroup.IsPersonInfoBind = false;
                    _personInfoBindingGroup = value;
                    if(_personInfoBindingGroup != null)    
                        _personInfoBindingGroup.syncGroup.IsPersonInfoBind = true;
                    OnPropertyChanged("PersonInfoBindingGroup");
                }
            }
        }
        #endregion

        GroupViewModel _curGroupViewModel;
        public GroupViewModel CurGroupViewModel
        {
            get
            {
                return _curGroupViewModel;
            }
            set
            {
                // Changes are silently ignored while the server is in Setting or Sync, so the
                // current group cannot switch under a running sync.
                if (CurSyncServerState == SyncState.Idle || CurSyncServerState == SyncState.Match || CurSyncServerState == SyncState.Authenticate)
                {
                    _curGroupViewModel = value;
                    OnPropertyChanged("CurGroupViewModel");
                }
            }
        }

        #region CurSyncServerState
        public SyncState _curSyncServerState;
        public SyncState CurSyncServerState
        {
            get
            {
                return _curSyncServerState;
            }
            set
            {
                // Each real change is pushed down to the current group's own state. Assigning the
                // same value again does nothing and raises no notification.
                if (_curSyncServerState != value)
                {
                    _curSyncServerState = value;
                    System.Console.WriteLine("CurSyncServerState "+_curSyncServerState);
                    OnPropertyChanged("CurSyncServerState");
                    if (CurGroupViewModel != null)
                    {
                        CurGroupViewModel.CurSyncServerState = value;
                    }
                }

            }
        }
        #endregion


        private MatchViewModel _matchViewModel;
        public MatchViewModel matchViewModel
        {
            get
            {
                return _matchViewModel;
            }
            set
            {
                _matchViewModel = value;
                OnPropertyChanged("matchViewModel");
            }
        }

        private SyncTaskViewModel _syncTaskViewModel;
        public SyncTaskViewModel syncTaskViewModel
        {
            get
            {
                return _syncTaskViewModel;
            }
            set
            {
                _syncTaskViewModel = value;
                OnPropertyChanged("syncTaskViewModel");
            }
        }

        #region IsClientConfFail
        private bool _isClientConfFail;
        public bool IsClientConfFail
        {
            get
            {
                return _isClientConfFail;
            }
            set
            {
                _isClientConfFail = value;
                OnPropertyChanged("IsClientConfFail");
            }
        }
        #endregion

        #region IsShowPassword
        private bool _isShowPassword;
        public bool IsShowPassword
        {
            get
            {
                return _isShowPassword;
            }
            set
            {
                _isShowPassword = value;
                OnPropertyChanged("IsShowPassword");
            }
        }
        #endregion

        #region IsSomeClientOnline
        private bool _isSomeClientOnline;
        public bool IsSomeClientOnline
        {
            get
            {
                return _isSomeClientOnline;
            }
            set
            {
                _isSomeClientOnline = value;
                OnPropertyChanged("IsSomeClientOnline");
            }
        }
        #endregion

        /// <summary>
        /// True only while the task collects destination data. It is raised from
        /// syncTaskViewModel_PropertyChanged rather than from a setter.
        /// </summary>
        public Boolean IsShowSyncInit
        {
            get
            {
                return this.syncTaskViewModel.CurSyncTaskState == SyncTaskState.CollectDestinationData;
            }
        }

        public Boolean IsShowProgressDialog
        {
            get
            {
                return this.syncTaskViewModel.CurSyncTaskState == SyncTaskState.SyncEachItem;
            }
        }

        public string Password { get; set; }

        private ObservableCollection<ConflictTable> _conflictTableCol;
        public ObservableCollection<ConflictTable> ConflictTableCol
        {
            get
            {
                if (this._conflictTableCol == null)
                {
                    _conflictTableCol = new ObservableCollection<ConflictTable>();
                    
                }
                return this._conflictTableCol;
            }
        }

        public List<int> shortIdList { get; set; }
        public List<string> conflictNameList { get; set; }

        #region IsShowConflictTable
        private bool _isShowConflictTable;
        public bool IsShowConflictTable
        {
            get
            {
                return _isShowConflictTable;
            }
            set
            {
                _isShowConflictTable = value;
                OnPropertyChanged("IsShowConflictTable");
            }
        }
        #endregion


        #region SyncCommand
        ICommand _syncCMD;
        public ICommand SyncCommand
        {
            get
            {
                if (_syncCMD == null)
                {
                    // Enabled only when the server is Idle, a group is current and at least one of
                    // its devices is selected for sync.
                    _syncCMD = new RelayCommand(param => SyncTask(param),
                                                      param => CurSyncServerState == SyncState.Idle && CurGroupViewModel != null && CurGroupViewModel.Devices.Where(d => d.IsSelectedForSync == true).ToList().Count > 0);
                }
                return _syncCMD;
            }
        }
        #endregion

        #region SendGroupInfCMD
        ICommand _sendGroupInfCMD;
        public ICommand SendGroupInfCMD
        {
            get
            {
                if (_sendGroupInfCMD == null)
                {
                    // The parameter is an object array holding the group name and the device name.
                    // checkGroupInfo validates it before SendGroupInfo can run.
                    _sendGroupInfCMD = new RelayCommand(param => SendGroupInfo(param),
                                                        param => this.checkGroupInfo(param));
                }
                return _sendGroupInfCMD;
            }
        }
        #endregion

        #region MatchCompleteCMD
        ICommand _matchCompleteCMD;
        public ICommand MatchCompleteCMD
        {
            get
            {
                if (_matchCompleteCMD == null)
                {
                    _matchCompleteCMD = new RelayCommand(param => this.MatchCompleteExecute());
                }
                return _matchCompleteCMD;
            }
        }

        public event EventHandler MatchCompleteEvent;
        #endregion

        /// <summary>
        /// ConfValidCMD
        /// </summary>
        #region ConfValidCMD
        ICommand _confValidCMD;
        public ICommand ConfValidCMD
        {
            get
            {
                if (_confValidCMD == null)
                {
                    // Executes as a no-op; only the enablement check, a current group whose
                    // syncGroup is valid, has any effect.
                    _confValidCMD = new RelayCommand(param => this.IsConfValid(),
                                                     param => this.CurGroupViewModel != null && CurGroupViewModel.syncGroup.IsValid);
                }
                return _confValidCMD;
            }
        }
        #endregion


        #region stateChangeCMD
        ICommand _stateChangeCMD;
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
        #endregion
        
        #region SomeClientOnlineCMD
        ICommand _someClientOnlineCMD;
        public ICommand SomeClientOnlineCMD
        {
            get
            {
                if (_someClientOnlineCMD == null)
                {
                    _someClientOnlineCMD = new RelayCommand(param => this.SomeClientOnlineCMDExec());
                }
                return _someClientOnlineCMD;
            }
        }
        #endregion

        #region PsOkCMD
        ICommand _psOkCMD;
        public ICommand PsOkCMD
        {
            get
            {
                if (_psOkCMD == null)
                {
                    _psOkCMD = new RelayCommand(param => this.PsOkCMDExecute(param));
                }
                return _psOkCMD;
            }
        }
        #endregion

        #region ConflictSelectOkCMD
        ICommand _ConflictSelectOkCMD;
        public ICommand ConflictSelectOkCMD
        {
            get
            {
                if (_ConflictSelectOkCMD == null)
                {
                    // Enabled when every conflict table has all its items resolved. An empty
                    // ConflictTableCol counts as fully selected.
                    _ConflictSelectOkCMD = new RelayCommand(param => this.ConflictSelectOkCMDExecute(),
                                                            param => ConflictTableCol.All(c=>c.isAllSelected==true)?true:false);
                }
                return _ConflictSelectOkCMD;
            }
        }

        #endregion

        public event EventHandler<GroupEventArgs> groupDeleted;





        #region private methods
        /// <summary>
        /// Detaches the removed group's view model and clears the person-info binding if that group
        /// held it. State is set to Idle before CurGroupViewModel is nulled, because the setter
        /// refuses changes outside Idle, Match and Authenticate. If groups remain, the last one
        /// becomes current.
        /// </summary>
        private void sm_GroupDeleted(object sender, GroupEventArgs e)
        {
            GroupViewModel gvm = this.SyncGroupCol.First(c => c.GroupName.Equals(e.Group.GroupName));
            if (gvm != null)
            {
                gvm.ChangeToSettingStateHandler -= new EventHandler(gvm_ChangeToSettingStateHandler);
                if (e.Group.IsPersonInfoBind)
                {
                    PersonInfoBindingGroup = null;
                }
                // This runs while the deleted group may still be current, so the Idle state is
                // also pushed down to its view model.
                CurSyncServerState = SyncState.Idle;
                CurGroupViewModel = null;
                SyncGroupCol.Remove(gvm);
                if (groupDeleted != null)
                {
                    groupDeleted(this, e);
                }
                OnPropertyChanged("GroupNamesCol");
                if (SyncGroupCol.Count > 0)
                {
                    CurGroupViewModel = SyncGroupCol.Last();
                }
            }
        }

        /// <summary>
        /// The new group is made current at once. SendGroupInfo relies on this, because
        /// MatchCompleteExecute then binds metadata for CurGroupViewModel during the Match state.
        /// </summary>
        private void sm_GroupAdded(object sender, GroupEventArgs e)
        {
            GroupViewModel gvm = new GroupViewModel(e.Group);
            gvm.ChangeToSettingStateHandler += new EventHandler(gvm_ChangeToSettingStateHandler);
            SyncGroupCol.Add(gvm);
            OnPropertyChanged("GroupNamesCol");

            if (e.Group.IsPersonInfoBind)
            {
                PersonInfoBindingGroup = gvm;
            }
            CurGroupViewModel = gvm;
        }

        private void sg_DeviceAdded(object sender, DeviceEventArgs e)
        {
            OnPropertyChanged("GroupNamesCol");
        }

        /// <summary>
        /// The sender is a boolean rather than an object reference: true enters Setting and false
        /// returns to Idle.
        /// </summary>
        private void gvm_ChangeToSettingStateHandler(object sender, EventArgs e)
        {
            Boolean isSetting = Convert.ToBoolean(sender);
            CurSyncServerState = isSetting ? SyncState.Setting : SyncState.Idle;
        }

        #region NetwokEvent
        /// <summary>
        /// An offline notice for the device currently entering a PIN during matching cancels the
        /// match and flags a client failure. Otherwise the device is marked offline in every group
        /// that contains it. If a sync is running and that device takes part, the other
        /// participants are told the node went offline and the failure flag is raised.
        /// </summary>
        private void RecieveDeviceOffLineEventHandler(object sender, BasicEventArgs e)
        {
            System.Console.WriteLine("VM Recieve " + e.guid + " Off line ");
           
            if (matchViewModel != null && matchViewModel.CurMatchState == ServerMatchState.InputPinCode && matchViewModel.syncDevice != null && matchViewModel.syncDevice.DeviceGUID == e.guid)
            {
                syncTaskViewModel.ErrorMsg = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ClientTimeOut);
                IsClientConfFail = true;
                matchViewModel.CurMatchState = ServerMatchState.None;
            }
            else
            {
                foreach (SyncGroup sg in this._serverModel.Groups.Values)
                {    
                    if (sg.GetDeviceByGuid(e.guid) != null)
                    {
                        sg.GetDeviceByGuid(e.guid).IsOnline = false;
                        if (CurSyncServerState == SyncState.Sync)
                        {
                            Boolean isInvolvedInSync = false;
                            foreach (SyncTaskDeviceServer item in syncTaskViewModel.syncDeviceCol)
                            {
                                if (item.DeviceGUID == e.guid)
                                {
                                    isInvolvedInSync = true;
                                    break;
                                }
                            }
                            // Only the remaining participants are notified; the device that went
                            // offline is skipped.
                            if (isInvolvedInSync)
                            {
                                foreach (SyncTaskDeviceServer item in syncTaskViewModel.syncDeviceCol)
                                {
                                    if (item.DeviceGUID != e.guid)
                                    {
                                        WorkSpaceViewModel.serverNetWork.SendErrorMessage(item.DeviceGUID, (ushort)ErrorMessageGroup.SERVER_NODE_OFF_LINE, "");
                                    }

                                }
                                syncTaskViewModel.ErrorMsg = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ClientTimeOut);
                                IsClientConfFail = true;
                            }
                        }
                    }
                }
                     
            }
        }


        /// <summary>
        /// The parameter is the target SyncState passed by the view. A pending client failure is
        /// cleared first. If its message is a time-out text (the raw English one from the time-out
        /// handler or the translated one) or equals ErrorMsgPair, the task is forced to
        /// SyncComplete, which runs SyncEndExecute through syncTaskViewModel_PropertyChanged. When
        /// both messages are empty they compare equal, so that path is taken too.
        /// </summary>
        private void stateChange(object param)
        {
            SyncState curState = (SyncState)param;
            if (IsClientConfFail)
            {
                IsClientConfFail = false;
                if (syncTaskViewModel.ErrorMsg == @"Client Time Out" || syncTaskViewModel.ErrorMsg == MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ClientTimeOut)
                 || syncTaskViewModel.ErrorMsg == syncTaskViewModel.ErrorMsgPair)
                {
                    syncTaskViewModel.ErrorMsg = string.Empty;
                    syncTaskViewModel.ErrorMsgPair = string.Empty;
                    syncTaskViewModel.CurSyncTaskState = SyncTaskState.SyncComplete;
                }
                // Cleared on every failure dismissal, whether or not the task was completed above.
                syncTaskViewModel.ErrorMsg = string.Empty;
                syncTaskViewModel.InitFolder = string.Empty;
            }
            // Returning to Idle also closes the password prompt.
            if (curState == SyncState.Idle)
            {
                IsShowPassword = false;
            }
            CurSyncServerState = curState;
        }

        #region GroupNameErrorMsg
        private string _groupNameErrorMsg;
        public string GroupNameErrorMsg
        {
            get
            {
                return _groupNameErrorMsg;
            }
            set
            {
                _groupNameErrorMsg = value;
                OnPropertyChanged("GroupNameErrorMsg");
            }
        }
        #endregion

        #region SendGroupAndDeviceName
        /// <summary>
        /// Expects the same object array as checkGroupInfo. An existing group name or a failed
        /// network send ends the method before any group is created. On success it records the
        /// refreshed MAC address, tells the launcher window about it, builds the group around the
        /// matched device, adds it to the model and moves matching to MatchSetting.
        /// </summary>
        private void SendGroupInfo(object obj)
        {
            object[] list = obj as object[];
            string groupStr = list[0] as string;
            string devName = list[1] as string;
            matchViewModel.syncDevice.MachineName = devName;

            //the group of with same name has exited.
            if (this._serverModel.Groups.Keys.Contains(groupStr))
            {
                return ;
            }

            // The adapter info is refreshed before the send so the MAC address sent to the client
            // is the same one stored below.
            NetworkAdapterHelper.Refresh();
            if (!WorkSpaceViewModel.serverNetWork.SendGroupAndDeviceName(matchViewModel.syncDevice.DeviceGUID, groupStr, devName, NetworkAdapterHelper.MACAddress))
            {
                return;
            }
            SettingHelper.SetMacAddress(NetworkAdapterHelper.MACAddress);
            MsgSender.PostMsgToWindow("PELRAVEL Sync Server Launcher", (int)MsgSender.CmdType.CHANGE_MACADDRESS, 0);
            SyncGroup group = SyncGroup.CreateGroup(groupStr);  //create new syncgroup
            group.AddDevice(matchViewModel.syncDevice);
            group.CreatePath();
            // The short ID is the last four bytes of the server ID GUID's 16-byte array, read as
            // an Int32. Device short IDs are derived the same way elsewhere in this class.
            group.shortID = BitConverter.ToInt32(Guid.Parse(SettingHelper.GetServerID()).ToByteArray(), 12);

            // AddGroup raises GroupAdded, so sm_GroupAdded runs here and makes the new group
            // current before MatchCompleteExecute uses it.
            _serverModel.AddGroup(group);
            matchViewModel.CurMatchState = ServerMatchState.MatchSetting;
            GroupNameErrorMsg = string.Empty;
        }
        #endregion

        /// <summary>
        /// Used as the canExecute of SendGroupInfCMD, and sets GroupNameErrorMsg as a side effect.
        /// An existing name whose group already has exactly one device is rejected. An existing
        /// name with any other device count is accepted here, although SendGroupInfo still returns
        /// early for it. A new name must match groupNamePattern and, lower-cased, must not be a
        /// reserved name: "CON" becomes "con" and is rejected.
        /// </summary>
        private bool checkGroupInfo(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            object[] list = obj as object[];
            string groupStr = list[0] as string;
            string devName = list[1] as string;
            matchViewModel.syncDevice.MachineName = devName;
            if (this._serverModel.Groups.Keys.Contains(groupStr))
            {
                if (this._serverModel.Groups[groupStr].GetDeviceCount() == 1)
                {
                    GroupNameErrorMsg = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.GroupNameErr);
                    return false;
                }
            }
            else
            {
                if (Regex.IsMatch(groupStr, groupNamePattern) && !InvalidPathString.Contains(groupStr.ToLowerInvariant()))
                {
                    return true;
                }
                else
                {
                    GroupNameErrorMsg = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.InvalidPath);
                    return false;
                }

            }
            return true;
        }

        InitViewModel _ivm;
        public InitViewModel ivm
        {
            get
            {
                return _ivm;
            }
            set
            {
                _ivm = value;
                OnPropertyChanged("ivm");
            }
        }
        /// <summary>
        /// Acts only in the Match state. With MatchSetting it starts binding metadata for the
        /// current group in the background, confirms authentication to the matched device and
        /// raises OnPrepareMetaDataStart. With MatchComplete it simply returns to Idle.
        /// </summary>
        private void MatchCompleteExecute()
        {
           
            if (CurSyncServerState == SyncState.Match)
            {
                if (matchViewModel.CurMatchState == ServerMatchState.MatchSetting)
                {
                    System.Console.WriteLine("Match make metadata Begin : " + DateTime.Now);
                    ivm = new InitViewModel();
                    ivm.BindingCompleted += new EventHandler<System.ComponentModel.RunWorkerCompletedEventArgs>(ivm_BindingCompleted);
                    ivm.BindingMetaData(CurGroupViewModel.syncGroup);
                    WorkSpaceViewModel.serverNetWork.AuthSuccess(matchViewModel.syncDevice.DeviceGUID, true);
                    if (OnPrepareMetaDataStart != null)
                        OnPrepareMetaDataStart(this.ivm);
                }
                else
                {
                    if (matchViewModel.CurMatchState == ServerMatchState.MatchComplete)
                    {
                        CurSyncServerState = SyncState.Idle;
                    }
                }
            }            
            
        }

        /// <summary>
        /// Called when the InitViewModel's background binding ends. e.Result is passed on as the
        /// sender of MatchCompleteEvent. The handler then detaches itself, returns to Idle and
        /// raises OnPrepareMetaDataEnd.
        /// </summary>
        void ivm_BindingCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (this.MatchCompleteEvent != null)
            {
                this.MatchCompleteEvent(e.Result, new EventArgs());
            }
            ivm.BindingCompleted -= new EventHandler<System.ComponentModel.RunWorkerCompletedEventArgs>(ivm_BindingCompleted);
            CurSyncServerState = SyncState.Idle;
            System.Console.WriteLine("Match make metadata End : " + DateTime.Now);
            if (this.OnPrepareMetaDataEnd != null)
                OnPrepareMetaDataEnd();
        }

        /// <summary>
        /// The reply to the device is positive only when the named group exists and contains its
        /// GUID. In that case the device is marked online and the launcher window is told a sync is
        /// starting. Every other case gets a negative reply.
        /// </summary>
        private void serverNetWork_ReceiveGroupInfoEvent(object sender, ReceiveGroupInfoEventArgs e)
        {
            System.Console.WriteLine("Recieve C23 " + e.Guid + " Group Name " + e.GroupName);
            string groupName = e.GroupName;
            
            if(this._serverModel.Groups.Keys.Contains(groupName))
            {
                SyncDevice sd = _serverModel.Groups[groupName].GetDeviceByGuid(e.Guid);
                if (sd != null)
                {
                    sd.IsOnline = true;
                    this.IsSomeClientOnline = true;
                    System.Console.WriteLine(e.Guid + " On line ");
                    WorkSpaceViewModel.serverNetWork.SendS15(e.Guid, true);
                    MsgSender.PostMsgToWindow("PELRAVEL Sync Server Launcher", (int)MsgSender.CmdType.SYNC_START, 0);
                }
                else
                {
                    WorkSpaceViewModel.serverNetWork.SendS15(e.Guid, false);
                }
            }
            else
            {
                WorkSpaceViewModel.serverNetWork.SendS15(e.Guid, false);
            }
        }

        private void SomeClientOnlineCMDExec()
        {
            this.IsSomeClientOnline = false;
        }

        /// <summary>
        /// Unlike the offline handler, only the device found in the first matching group is marked
        /// offline. When that device is in a running sync, the other participants receive a
        /// time-out error. The untranslated "Client Time Out" text is what stateChange later
        /// compares against.
        /// </summary>
        private void serverNetWork_TimeOutEvent(object sender, BasicEventArgs e)
        {
            System.Console.WriteLine(e.guid + " Off line ");
            List<SyncDevice> list = _serverModel.Groups.Values.Where(sg => sg.GetDeviceByGuid(e.guid) != null).Select(sg => sg.GetDeviceByGuid(e.guid)).ToList<SyncDevice>();

            if (list.Count != 0)
            {
                list[0].IsOnline = false;
                if (CurSyncServerState == SyncState.Sync)
                {
                    Boolean isInvolvedInSync = false;
                    foreach (SyncTaskDeviceServer item in syncTaskViewModel.syncDeviceCol)
                    {
                        if (item.DeviceGUID == e.guid)
                        {
                            isInvolvedInSync = true;
                            break;
                        }
                    }
                    if (isInvolvedInSync)
                    {
                        foreach (SyncTaskDeviceServer item in syncTaskViewModel.syncDeviceCol)
                        {
                            if (item.DeviceGUID != e.guid)
                            {
                                WorkSpaceViewModel.serverNetWork.SendErrorMessage(item.DeviceGUID, (ushort)ErrorMessageGroup.SERVER_NODE_TIME_OUT, "");
                            }

                        }
                        syncTaskViewModel.ErrorMsg = @"Client Time Out";
                        IsClientConfFail = true;
                    }
                }
            }
        }

        /// <summary>
        /// Starts a sync with this server as the source. Error fields are reset, the state moves to
        /// Sync and one SyncTaskDeviceServer is built per selected device, wired to the task's save
        /// and error handlers. Only then is the sync request sent.
        /// </summary>
        private void SyncTask(object param)
        {
            if (this.CurGroupViewModel.hasSyncDeviceSelected)
            {
                syncTaskViewModel.isSource = true;
                syncTaskViewModel.InitFolder = string.Empty;
                syncTaskViewModel.ErrorMsg = string.Empty;
                syncTaskViewModel.ErrorMsgPair = string.Empty;// make sure ErrormsgPair NULL
                Console.WriteLine("SyncTask");
                // Set before the task is filled, so CurGroupViewModel can no longer be changed
                // while the request is prepared.
                this.CurSyncServerState = SyncState.Sync;
                syncTaskViewModel.SyGroup = this.CurGroupViewModel.syncGroup;
                syncTaskViewModel.syncDeviceCol.Clear();               
                foreach (SyncDevice syncDevice in CurGroupViewModel.getSyncDeviceSelected())
                {
                    SyncTaskDeviceServer std = new SyncTaskDeviceServer(syncDevice);
                    std.ContactSaveEventHandler += new EventHandler(syncTaskViewModel.stds_ContactSaveEventHandler);
                    std.CalendarSaveEventHandler += new EventHandler(syncTaskViewModel.stds_CalendarSaveEventHandler);
                    std.OutLookErrorEventHandler += new EventHandler(syncTaskViewModel.stds_OutLookErrorEventHandler);

                    syncTaskViewModel.syncDeviceCol.Add(std);
                    std.textUp = new SyncTaskDevice.TextUp(syncTaskViewModel.UpdateInitFolder);
                }
                syncTaskViewModel.SendSyncRequest();
                
            }
        }

        private void IsConfValid()
        {
        }

        /// <summary>
        /// Confirms the password step by asking every task device to begin syncing. The result is
        /// true only if the list is non-empty and every call succeeds. For example, with two
        /// devices where the second call returns false, the whole step is reported as a client
        /// time-out.
        /// </summary>
        private void PsOkCMDExecute(object param)
        {
            List<SyncTaskDeviceServer> list = syncTaskViewModel.syncDeviceCol.ToList<SyncTaskDeviceServer>();
            bool allSyncBegun = list.Count > 0;
            foreach (SyncTaskDeviceServer std in list)
            {
                System.Console.WriteLine("Send S41");
                allSyncBegun &= WorkSpaceViewModel.serverNetWork.BeginSync(std.DeviceGUID, true);
            }
            IsShowPassword = false;
            
            if (allSyncBegun)
            {
                this.syncTaskViewModel.CurSyncTaskState = SyncTaskState.CollectDestinationData;
            }
            else
            {
                this.syncTaskViewModel.ErrorMsg = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ClientTimeOut);
                IsClientConfFail = true;
            }
        }

        /// <summary>
        /// SyncTask
        /// </summary>
        private void serverNetWork_RecieveSyncRequestEvent(object sender, RecieveSyncRequestEventArgs e)
        {
            // Handles a client's sync request, accepted only in Idle or Setting; any other state
            // answers that the sync space is busy. A request from a device found in no group is
            // dropped without reply. If that group's metadata is still updating, the request is
            // stored, the UI enters the collecting state and the monitor thread replays it later.
            // Otherwise the group becomes current and a one-device task is built with the client's
            // item choices. A valid group then gets the machine state, and an invalid one gets its
            // error text.
            if (CurSyncServerState == SyncState.Idle || CurSyncServerState == SyncState.Setting)
            {
                if (CurSyncServerState == SyncState.Setting && CurGroupViewModel != null)
                {
                    CurGroupViewModel.PrepareSync();
                }
                SyncGroup sg = _serverModel.Groups.Values.Where(sg1 => sg1.GetDeviceByGuid(e.guid) != null).FirstOrDefault();

                if (sg != null)
                {
                    if (IsMetaDataUpdating(sg.GroupName))
                    {
                        // Stored so RequestSyncByLastArg can run this handler again with the same
                        // arguments once the update ends.
                        this.LastSyncRequestArgs = e;
                        CurSyncServerState = SyncState.Sync;
                        syncTaskViewModel.CurSyncTaskState = SyncTaskState.CollectDestinationData;
                        StartMonitorThread();
                        return;
                    }
                    CurGroupViewModel = SyncGroupCol.Where(gvm => gvm.GroupName == sg.GroupName).First();
                    syncTaskViewModel.isSource = false;
                    syncTaskViewModel.InitFolder = string.Empty;
                    syncTaskViewModel.ErrorMsg = string.Empty;
                    syncTaskViewModel.ErrorMsgPair = string.Empty; // make sure ErrormsgPair NULL
                    syncTaskViewModel.SyGroup = sg;
                    syncTaskViewModel.syncDeviceCol.Clear();
                    SyncDevice syncDevice = sg.GetDeviceByGuid(e.guid);
                    if (syncDevice != null)
                    {
                        SyncTaskDeviceServer std = new SyncTaskDeviceServer(syncDevice);
                        // Counters on the task are reset before the new device's save handlers are
                        // attached.
                        syncTaskViewModel.ContactNeedSaveCount = 0;
                        syncTaskViewModel.CalendarNeedSaveCount = 0;

                        std.ContactSaveEventHandler += new EventHandler(syncTaskViewModel.stds_ContactSaveEventHandler);
                        std.CalendarSaveEventHandler += new EventHandler(syncTaskViewModel.stds_CalendarSaveEventHandler);
                        std.OutLookErrorEventHandler += new EventHandler(syncTaskViewModel.stds_OutLookErrorEventHandler);
                        std.textUp = new SyncTaskDevice.TextUp(syncTaskViewModel.UpdateInitFolder);
                        syncTaskViewModel.syncDeviceCol.Add(std);
                        std.IsContactSync = e.IsContactSync;
                        std.IsCalendarSync = e.IsCalendarSync;
                        std.IsMyFavoriteSync = e.IsMyFavoriteSync;
                        std.IsMusicSync = e.IsMusicSync;
                        std.IsPhotoSync = e.IsPhotoSync;
                        std.IsVideoSync = e.IsVideoSync;
                        std.IsSyncFolderSync = e.IsSyncFolderSync;
                    }
                    if (sg.IsValid == true)
                    {
                        this.IsSomeClientOnline = true;
                        // A group without a password is sent a fixed default value instead of an
                        // empty one.
                        String pw = String.IsNullOrEmpty(sg.PassWord) ? "12345678" : sg.PassWord;
                        WorkSpaceViewModel.serverNetWork.SendMachineState(
                            e.guid,
                            new MachineStateEventArgs(
                                e.guid,
                                sg.IsValid,
                                sg.UsePassWord,
                                pw,
                                this.CurGroupViewModel.syncGroup.ContactPolicy,
                                this.CurGroupViewModel.syncGroup.CalendarPolicy,
                                this.CurGroupViewModel.syncGroup.MyFavoritePolicy,
                                this.CurGroupViewModel.syncGroup.MusicPolicy,
                                this.CurGroupViewModel.syncGroup.PhotoPolicy,
                                this.CurGroupViewModel.syncGroup.VideoPolicy,
                                this.CurGroupViewModel.syncGroup.SyncFolderPolicy
                                )
                            );

                        // Entering Sync here keeps CurGroupViewModel fixed for the rest of the
                        // sync.
                        CurSyncServerState = SyncState.Sync;
                        syncTaskViewModel.CurSyncTaskState = SyncTaskState.CollectDestinationData;
                        MsgSender.PostMsgToWindow("PELRAVEL Sync Server Launcher", (int)MsgSender.CmdType.SYNC_START, 0);
                    }
                    else
                    {
                        WorkSpaceViewModel.serverNetWork.SendErrorMessage(e.guid, (ushort)ErrorMessageGroup.SERVER_IGNORE_SYNC, sg.error);
                    }

                }
            }
            else
            {
                WorkSpaceViewModel.serverNetWork.SendErrorMessage(e.guid, (ushort)ErrorMessageGroup.SERVER_SYNCSPACE_BUSED, "");
            }
        }

        /// <summary>
        /// Conflict tables are built through the dispatcher of the constructing thread with a
        /// synchronous Invoke, so ConflictTableCol is complete before it is counted. With no
        /// conflicts the confirmation step runs at once, which also builds and sends the delete
        /// tables.
        /// </summary>
        private void syncTaskViewModel_conflictTableCompleteEvent(object sender, EventArgs e)
        {
            System.Windows.Threading.Dispatcher.FromThread(curThread).Invoke(new WorkSpaceViewModel.InitFinish(conflictTableComplete), null);
            if (ConflictTableCol.Count != 0)
            {
                this.IsShowConflictTable = true;
            }
            else
            {
                ConflictSelectOkCMDExecute();
            }
        }

        /// <summary>
        /// Index 0 of shortIdList and conflictNameList is the server, with its local metadata short
        /// ID and the label "Server". Each task device follows in the same order. A ConflictTable
        /// is created only for task items that have at least one conflict.
        /// </summary>
        private void conflictTableComplete()
        {
            ConflictTableCol.Clear();

            shortIdList = new List<Int32>();
            conflictNameList = new List<String>();
            shortIdList.Add(syncTaskViewModel.LocalSyncMetaData._deviceShortID);
            conflictNameList.Add("Server");
            foreach (SyncTaskDevice itm in syncTaskViewModel.syncDeviceCol)
            {
                // The same last-four-bytes-of-GUID rule as group short IDs. MakeDeleteTable uses
                // these values as dictionary keys and must derive them identically.
                shortIdList.Add(BitConverter.ToInt32(itm.DeviceGUID.ToByteArray(), 12));
                conflictNameList.Add(syncTaskViewModel.SyGroup.GetDeviceByGuid(itm.DeviceGUID).MachineName);
            }

            foreach (var item in syncTaskViewModel.FinalConflictTable)
            {
                if (item.Value.Count != 0)
                {
                    ConflictTable table = new ConflictTable(shortIdList, item.Value, this.getPolicyByTaskItem(item.Key), item.Key);
                    ConflictTableCol.Add(table);
                }

            }
        }
        /// <summary>
        /// Only acts during Sync. The message is the translated text for ErrorID followed by the
        /// raw message. It is copied into ErrorMsgPair so stateChange can recognise it and complete
        /// the task. It is forwarded to the other devices only when more than one takes part. Any
        /// pending monitor thread is stopped.
        /// </summary>
        private void RecieveErrorMsg(object sender, SyncNetWork.ErrorEventArgs e)
        {
            Console.WriteLine("Error Msg : " + e.Message + " GUID " + e.guid);
            if (CurSyncServerState != SyncState.Idle && CurSyncServerState == SyncState.Sync)
            {
                syncTaskViewModel.ErrorMsg = string.Empty;
                syncTaskViewModel.ErrorMsg += (DataProvider.GetTranslatedStr((DataProvider.QueryData)e.ErrorID)) + e.Message;
                syncTaskViewModel.ErrorMsgPair = syncTaskViewModel.ErrorMsg;

                if (syncTaskViewModel.syncDeviceCol.Count > 1)
                {
                    foreach (SyncTaskDeviceServer std in syncTaskViewModel.syncDeviceCol)
                    {
                        if (std.DeviceGUID != e.guid)
                        {
                            WorkSpaceViewModel.serverNetWork.SendErrorMessage(std.DeviceGUID, (ushort)e.ErrorID, e.Message);
                        }
                    }
                }
                IsClientConfFail = true;
                this.CloseMonitorThread();
            }
        }

        /// <summary>
        /// Server-side end of a sync. It does nothing if no local metadata was loaded. Otherwise it
        /// hides the tables, lets the task finish, stops FTP, restores temp files, empties the
        /// device list and restarts each local data source's watcher after detaching the interrupt
        /// handler attached for the sync.
        /// </summary>
        private void SyncEndExecute()
        {
            System.Console.WriteLine("MainPageViewModel SyncEndSync");
            if (syncTaskViewModel.LocalSyncMetaData == null)
            {
                return;
            }

            IsShowConflictTable = false;
            syncTaskViewModel.IsShowDeleteTable = false;

            // Ensures the debug folder under the shared documents folder exists before the task's
            // own end-of-sync step runs.
            string debugDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            debugDir = Path.Combine(debugDir, "PELRAVEL//DataSync//Debug");
            if (!Directory.Exists(debugDir))
            {
                Directory.CreateDirectory(debugDir);
            }
            
            System.Console.WriteLine("SyncEndExecute Open Watcher");
            this.syncTaskViewModel.SyncEndExecute();

            WorkSpaceViewModel.serverNetWork.FTPStop();
            WorkSpaceViewModel.serverNetWork.ftp = null;
            this.syncTaskViewModel.RestoreFromTempFile();

            this.syncTaskViewModel.syncDeviceCol.Clear();
           
            if(this.syncTaskViewModel.LocalDataSourceCol != null)
            {
                foreach (DataBase dataSource in syncTaskViewModel.LocalDataSourceCol)
                {
                    dataSource.watcher.OnSyncInterrupt -= new Watcher.dlg_OnSyncInterrupt(syncTaskViewModel.watcher_OnSyncInterrupt);
                    dataSource.BeginWatcher();
                }

            }
            if (syncTaskViewModel.LocalDataSourceCol != null)
            {
                this.syncTaskViewModel.LocalDataSourceCol.Clear();
            }
        }

        /// <summary>
        /// Adds the entry chosen in each conflict item to the final update table of its task item.
        /// The delete tables are then built from that combined table.
        /// </summary>
        private void ConflictSelectOkCMDExecute()
        {
            foreach (ConflictTable item in ConflictTableCol)
            {
                foreach (ConflictItem itm in item.ConflictItemCol)
                {
                    syncTaskViewModel.FinalUpdateTable[item.syncTaskItem].Add(itm.SelectedEntry.mde);
                }
            }
            MakeDeleteTable();
            // Closed after the delete table is made, so that the conflict dialog can show it
            // (IsShowDeleteTable) before the deletions go out.
            IsShowConflictTable = false;
        }

        /// <summary>
        /// Builds one delete list per participant, keyed by short ID: the server's local table and
        /// each device's DestDeleteTableCol. It relies on shortIdList from conflictTableComplete
        /// holding exactly these keys. Example: server S and devices A and B; an entry deleted on A
        /// is added to the tables of S and B but not A. The tables are then sent to the devices.
        /// </summary>
        private void MakeDeleteTable()
        {
            Dictionary<int,ObservableCollection<DeleteTable>> deleteTable = new Dictionary<int,ObservableCollection<DeleteTable>>();
            syncTaskViewModel.LocalDeleteTableCol.Clear();
            deleteTable.Add(syncTaskViewModel.LocalSyncMetaData._deviceShortID, syncTaskViewModel.LocalDeleteTableCol);
            foreach (SyncTaskDevice itm in syncTaskViewModel.syncDeviceCol)
            {
                itm.DestDeleteTableCol.Clear();
                deleteTable.Add(BitConverter.ToInt32(itm.DeviceGUID.ToByteArray(), 12), itm.DestDeleteTableCol);
            }

            foreach (KeyValuePair<SyncTaskItem, ObservableCollection<MergeDataEntry>> updateTable in syncTaskViewModel.FinalUpdateTable)
            {
                foreach (MergeDataEntry mde in updateTable.Value)
                {
                    if (mde.FileChangedFlage == WatcherChangeTypes.Deleted)
                    {
                        foreach (int i in shortIdList)
                        {
                            if (mde.deviceShortID != i)//Do not Add conflict to conflictSource
                            {
                                // At most one DeleteTable per task item is kept per participant.
                                // It is created on first use, so the Count() check below finds
                                // exactly one.
                                if (!deleteTable[i].Any(c => c.syncTaskItem == updateTable.Key))
                                {
                                    deleteTable[i].Add(new DeleteTable(updateTable.Key));
                                }
                                
                                IEnumerable<DeleteTable> itemTables = deleteTable[i].Where(c => c.syncTaskItem == updateTable.Key);
                                if (itemTables.Count() == 1)
                                {
                                    itemTables.ElementAt(0).DeleteItemPathCol.Add(mde.itemPath);
                                    itemTables.ElementAt(0).DeleteMergeEntryCol.Add(mde);
                                }
                            }
                        }
                    }
                }
            }

            this.syncTaskViewModel.SendDestDeleteTables();
        }

        /// <summary>
        /// Maps a task item to the current group's matching policy. Picture uses PhotoPolicy and
        /// Document uses SyncFolderPolicy.
        /// </summary>
        private SyncPolicy getPolicyByTaskItem(SyncTaskItem sti)
        {
            switch (sti)
            {
                case SyncTaskItem.Contact:
                    return this.CurGroupViewModel.syncGroup.ContactPolicy;
                case SyncTaskItem.Calendar:
                    return this.CurGroupViewModel.syncGroup.CalendarPolicy;
                case SyncTaskItem.MyFavorite:
                    return this.CurGroupViewModel.syncGroup.MyFavoritePolicy;
                case SyncTaskItem.Music:
                    return this.CurGroupViewModel.syncGroup.MusicPolicy;
                case SyncTaskItem.Picture:
                    return this.CurGroupViewModel.syncGroup.PhotoPolicy;
                case SyncTaskItem.Video:
                    return this.CurGroupViewModel.syncGroup.VideoPolicy;
                case SyncTaskItem.Document:
                    return this.CurGroupViewModel.syncGroup.SyncFolderPolicy;
                default:
                    return new SyncPolicy();
            }
        }


        /// <summary>
        /// Body of the monitor thread. It looks up the group of the stored request and checks every
        /// five seconds whether its metadata watcher is still busy. Once it is not, it replays the
        /// request once and exits. Exceptions, including the abort from CloseMonitorThread, end the
        /// thread quietly.
        /// </summary>
        private void Run()
        {
            try
            {
                if (LastSyncRequestArgs == null)
                    return;
                SyncGroup sg = _serverModel.Groups.Values.Where(sg1 => sg1.GetDeviceByGuid(LastSyncRequestArgs.guid) != null).First();

                while (this.IsTrdRunning)
                {
                    if (IsMetaDataUpdating(sg.GroupName))
                    {
                        Thread.Sleep(5000);
                    }
                    else
                    {
                        // The replay runs the request handler on this background thread, not on
                        // the thread that constructed the view model.
                        RequestSyncByLastArg();
                        break;
                    }
                }

            }
            catch (System.Threading.ThreadAbortException)
            {
            }       
            catch
            {
            }
        }

        /// <summary>
        /// Any running monitor is stopped first, so at most one thread waits on a deferred request.
        /// The flag is set back to true only after CloseMonitorThread has cleared it.
        /// </summary>
        void StartMonitorThread()
        {
            CloseMonitorThread();
            IsTrdRunning = true;
            this.TrdUpdatingMonitor = new Thread(Run);
            this.TrdUpdatingMonitor.IsBackground = true;
            this.TrdUpdatingMonitor.Start();
        }
        /// <summary>
        /// Clears the loop flag, then aborts the thread if it is still alive and drops the
        /// reference. A thread that has already finished keeps its reference until the next start.
        /// </summary>
        void CloseMonitorThread()
        {
            IsTrdRunning = false;
            if (this.TrdUpdatingMonitor != null && this.TrdUpdatingMonitor.IsAlive)
            {
                try
                {
                    TrdUpdatingMonitor.Abort();
                }
                catch (Exception)
                {
                }
                finally
                {
                    TrdUpdatingMonitor = null;
                }
            }
        }
        /// <summary>
        /// The state is reset to Idle first, because the request handler only accepts requests in
        /// Idle or Setting and the deferral left the server in Sync.
        /// </summary>
        void RequestSyncByLastArg()
        {
            
            if (this.LastSyncRequestArgs != null)
            {
                CurSyncServerState = SyncState.Idle;
                serverNetWork_RecieveSyncRequestEvent(null, this.LastSyncRequestArgs);
            }
        }

        


        /// <summary>
        /// True only when a subscriber returns metadata whose watcher reports busy. No subscriber
        /// or null metadata means not updating.
        /// </summary>
        private Boolean IsMetaDataUpdating(string groupName)
        {
            if (OnTryGetMetaData != null)
            {
                SyMetaData metadata = null;
                OnTryGetMetaData(groupName, out metadata);
                if (metadata != null && metadata.IsWatcherBusy())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stops the monitor thread and restores the sync task's temp files.
        /// </summary>
        public void Dispose()
        {
            this.CloseMonitorThread();
            if (this.syncTaskViewModel != null)
            {
                this.syncTaskViewModel.RestoreFromTempFile();
            }
        }
        /// <summary>
        /// Stops the monitor thread, then tells the client whose request was deferred that it has
        /// left the group.
        /// </summary>
        public void StopUpdateMonitor()
        {
            this.CloseMonitorThread();
            if(this.LastSyncRequestArgs != null)
            {
                WorkSpaceViewModel.serverNetWork.SendErrorMessage(LastSyncRequestArgs.guid, (ushort)ErrorMessageGroup.CLIENT_LEAVE_GROUP, "");
            }
        }
        #endregion
        #endregion
    }
}
