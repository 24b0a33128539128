/*
 * Runs one server-side sync for a group of devices as a chain of states held in CurSyncTaskState.
 * A sync request goes to every device, then device knowledge and the local data sources are
 * gathered, and each device's change lists are merged into FinalUpdateTable and
 * FinalConflictTable. Delete tables are handed out next, and after that the source pushes each
 * update entry item by item. Most steps send a message to every device and then wait in
 * PreDestSyncDataDevices, guarded by thisLock, until each device answers through an event. On the
 * source, setting the state to SyncEachItem is itself what starts the per-item run. The Recieve
 * handlers serve the other direction: they apply entries a device sends here and keep a
 * temp-folder backup of an overwritten file that RestoreFromTempFile can put back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using SyncMetaData;
using SyncMetaData.Metadata;
using SyncModel;
using SyncNetWork;
using SyncModel.Server;
using MultiLanguage;

namespace SyncViewModel.Server
{
    /// <summary>
    /// Holds the state, result tables and device handlers of one sync task. Watchers on the local
    /// data sources are stopped while a run goes on and restarted when it ends.
    /// </summary>
    public class SyncTaskViewModel: ViewModelBase
    {
        //*** Locker
        private object thisLock = new object();

        /// <summary>
        /// Chooses the role of this instance. When true, the state setter drives the per-item run,
        /// the save handlers merge LocalMergeCol lists and devices get the DestDeleteOkEvent hook.
        /// When false, the DestinationMergeCol lists and the destination worker callbacks are used.
        /// </summary>
        public bool isSource;

        /// <summary>
        /// Backing list of the devices in this task, created on first read by syncDeviceCol; almost
        /// every loop in this class walks it.
        /// </summary>
        private ObservableCollection<SyncTaskDeviceServer> _syncDeviceCol;

        /// <summary>
        /// Local data sources for the items being synced. CreateLocalDataSourceCol replaces this
        /// list on each call, and later steps look sources up by watchType with First, which throws
        /// if no source has that type.
        /// </summary>
        public ObservableCollection<DataBase> LocalDataSourceCol;

        /// <summary>
        /// Copy of ErrorMsg, set next to it on each error path in this class.
        /// </summary>
        public string ErrorMsgPair;

        /// <summary>
        /// Only the main page link and the two result tables are set up here. The device list is
        /// created lazily, and SyGroup and LocalSyncMetaData come through their setters.
        /// </summary>
        public SyncTaskViewModel(MainPageViewModel mpvm)
        {
            mainPageVM = mpvm;
            FinalUpdateTable = new Dictionary<SyncTaskItem, ObservableCollection<MergeDataEntry>>();
            FinalConflictTable = new Dictionary<SyncTaskItem, ObservableCollection<ObservableCollection<MergeDataEntry>>>();
        }

        public ObservableCollection<SyncTaskDeviceServer> syncDeviceCol
        {
            get
            {
                if (_syncDeviceCol == null)
                {
                    _syncDeviceCol = new ObservableCollection<SyncTaskDeviceServer>();
                }
                return _syncDeviceCol;
            }
        }

        private SyncGroup _syncGroup;

        public SyncGroup SyGroup
        {
            get { return _syncGroup; }
            set { _syncGroup = value; }
        }

        /// <summary>
        /// Each of these flags is true when at least one device in the task syncs that item, so
        /// with no devices they are all false.
        /// </summary>
        public bool IsContactSync { get { return syncDeviceCol.Any(c => c.IsContactSync); } }

        public bool IsCalendarSync { get { return syncDeviceCol.Any(c => c.IsCalendarSync); } }

        public bool IsMyFavoriteSync { get{ return syncDeviceCol.Any(c => c.IsMyFavoriteSync); } }

        public bool IsMusicSync { get { return syncDeviceCol.Any(c => c.IsMusicSync); } }

        public bool IsPhotoSync { get { return syncDeviceCol.Any(c => c.IsPhotoSync); } }

        public bool IsVideoSync { get{ return syncDeviceCol.Any(c => c.IsVideoSync); } }

        public bool IsSyncFolderSync { get { return syncDeviceCol.Any(c => c.IsSyncFolderSync); } }

        /// <summary>
        /// True if any of the seven flags is true. SendSyncKnowledge uses it to choose between
        /// collecting knowledge and ending the run at once.
        /// </summary>
        public bool HasSyncItem { get { return IsContactSync | IsCalendarSync | IsMyFavoriteSync | IsMusicSync | IsPhotoSync | IsVideoSync | IsSyncFolderSync; } }

        /// <summary>
        /// Holds the data sources and this machine's _deviceShortID, which is compared with an
        /// entry's deviceShortID to tell whether the entry came from here.
        /// </summary>
        public SyMetaData LocalSyncMetaData { get; set; }

        private MainPageViewModel mainPageVM { get; set; }

        /// <summary>
        /// Public backing field. Writing to it directly skips the setter below, so the SyncEachItem
        /// start-up and the change notice do not happen.
        /// </summary>
        public SyncTaskState _curSyncTaskState;
        public SyncTaskState CurSyncTaskState { get { return _curSyncTaskState; } set
        {
            // Only a real change does anything, so assigning the current state again does not even
            // raise PropertyChanged.
            if (_curSyncTaskState != value)
            {
                _curSyncTaskState = value;
                Console.WriteLine(_curSyncTaskState);
                // On the source, entering SyncEachItem sorts FinalUpdateTable and sends its first
                // item. _curSyncTaskState is already set, so the check at the start of
                // SendSyncEachItem finds SyncEachItem and does not assign it again. The change
                // notice below is raised only after this start-up returns.
                if (_curSyncTaskState == SyncTaskState.SyncEachItem)
                {
                    if (isSource)
                    {
                        makeFinalSyncUpdateDist();
                        curSyncEachItemIndex = 0;
                        SendSyncEachItem();
                    }
                }

                this.OnPropertyChanged("CurSyncTaskState");
            }
        } }


        /// <summary>
        /// Per item, the entries to apply in this run. CollectDestinationDataCompleteEventHandler
        /// fills it, makeFinalSyncUpdateDist replaces it with a sorted copy, and it is then read
        /// entry by entry through curSyncEachItemIndex and curUpdateItemIndex.
        /// </summary>
        public Dictionary<SyncTaskItem, ObservableCollection<MergeDataEntry>> FinalUpdateTable;

        /// <summary>
        /// Per item, the conflict groups that stay unresolved after the all-deleted groups have
        /// been folded into FinalUpdateTable.
        /// </summary>
        public Dictionary<SyncTaskItem, ObservableCollection<ObservableCollection<MergeDataEntry>>> FinalConflictTable;


        /// <summary>
        /// Raised once both result tables have been rebuilt.
        /// </summary>
        public event EventHandler conflictTableCompleteEvent;

        public void SendSyncRequest()
        {
            // The save counters are cleared so that the Contact and Calendar save handlers count
            // afresh in this run.
            this.ContactNeedSaveCount = 0;
            this.CalendarNeedSaveCount = 0;
         
            if (!SyGroup.UsePassWord)
            {
                List<SyncTaskDeviceServer> stdCol = syncDeviceCol.ToList();
                bool allSyncBegun = stdCol.Count > 0;
                foreach (SyncTaskDeviceServer std in stdCol)
                {
                    Console.WriteLine("Send S41 " + std.DeviceGUID);
                    // The &= goes on through every device even after one has failed, so each
                    // device still gets its request.
                    allSyncBegun &= WorkSpaceViewModel.serverNetWork.BeginSync(std.DeviceGUID, true);
                }

                // This holds only when every device took the request. One failure is enough for
                // the error branch, and with no devices it stays false, so the error branch runs.
                if (allSyncBegun)
                {
                    CurSyncTaskState = SyncTaskState.CollectDestinationData;
                    
                }
                else
                {
                    // If any device refuses, the user sees the translated SyncFailed text and the
                    // main page's failure flag is set.
                    ErrorMsg = DataProvider.GetTranslatedStr(DataProvider.QueryData.SyncFailed);
                    mainPageVM.IsClientConfFail = true;
                }
            }
            else
            {
                // With a group password nothing is sent to the devices; the password goes to the
                // main page, which is asked to show it.
                this.mainPageVM.Password = SyGroup.PassWord;
                this.mainPageVM.IsShowPassword = true;
            }
        }

        /// <summary>
        /// Number of devices that have reported a saved Contact or Calendar list in this run,
        /// compared with the number of devices that sync that item.
        /// </summary>
        public int ContactNeedSaveCount;
        public int CalendarNeedSaveCount;

        //当OutLook中Contact或Calendar更新
        public void stds_ContactSaveEventHandler(object sender,EventArgs e)
        {
            // Runs once for each device report; sender is an object array holding the reporting
            // device and the item. The counting is done under thisLock, so two reports cannot both
            // see the final count. Example: with two contact devices, the first report sets the
            // count to 1 and returns, and the second sets it to 2 and starts the merge.
            lock (thisLock)
            {
                Console.WriteLine("stds_ContactSaveEventHandler : ");
                object[] syncTaskDeviceItem = sender as Object[];
                SyncTaskDeviceServer std = syncTaskDeviceItem[0] as SyncTaskDeviceServer;
                SyncTaskItem sti = (SyncTaskItem)syncTaskDeviceItem[1];

                if (sti == SyncTaskItem.Contact)
                    ContactNeedSaveCount++;

                List<SyncTaskDeviceServer> stdCol = syncDeviceCol.Where(c=>c.IsContactSync).ToList();

                if (ContactNeedSaveCount == stdCol.Count && sti == SyncTaskItem.Contact) 
                {
                    ObservableCollection<MergeDataEntry> mergeDataEntries = new ObservableCollection<MergeDataEntry>();
                    // On the source, the list holds the first device's LocalMergeCol entries. When
                    // exactly two devices sync contacts, the second device's entries are added
                    // only if their itemPath is not already there, so a path reported by both
                    // appears once, taken from the first device.
                    if (isSource)
                    {
                        foreach (MergeDataEntry m in stdCol[0].LocalMergeCol[SyncTaskItem.Contact])
                        {
                            mergeDataEntries.Add(m);
                        }
                        if (stdCol.Count == 2)
                        {
                            foreach (MergeDataEntry m in stdCol[1].LocalMergeCol[SyncTaskItem.Contact])
                            {
                                if (mergeDataEntries.All(c => c.itemPath != m.itemPath))
                                {
                                    mergeDataEntries.Add(m);
                                }
                            }
                        }
                    }
                    else
                    {
                        // When this instance is not the source, only the first device's
                        // DestinationMergeCol entries are used.
                        foreach (MergeDataEntry m in stdCol[0].DestinationMergeCol[SyncTaskItem.Contact])
                        {
                            mergeDataEntries.Add(m);
                        }
                    }
                    // The flags are reset on the device whose report completed the count, under
                    // that device's own lock.
                    lock (std.lockObj)
                    {
                        if (isSource)
                        {
                            std.isM2Complete = false;
                            std.isRecieveM3 = false;
                        }
                        else
                            std.isSendM3 = false;
                    }

                    // The worker's completion goes to the device callback for this role. Each
                    // completed count adds a subscription here, and SyncEndExecute removes one per
                    // device.
                    if (isSource)
                        LocalSyncMetaData.ContactDataSource.localUpdateDataCollWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(std.SourceOutLookDataCollCompleted);
                    else
                        LocalSyncMetaData.ContactDataSource.localUpdateDataCollWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(std.DestinationOutLookDataCollCompleted);
                    // The merged entries go to the contact data source's worker, which processes
                    // them in the background.
                    LocalSyncMetaData.ContactDataSource.localUpdateDataCollWorker.RunWorkerAsync(mergeDataEntries);
                }
            }
        }

        private int curSyncEachItemIndex;
        public SyncTaskItem curSyncEachItem;
        private int curUpdateItemIndex;
        private MergeDataEntry curUpdateItem;

        public void stds_CalendarSaveEventHandler(object sender, EventArgs e)
        {
            // Works like the contact handler, counting CalendarNeedSaveCount against the devices
            // that sync the calendar. A report for any other item leaves the count unchanged and
            // cannot start the worker.
            lock (thisLock)
            {
                Console.WriteLine("stds_CalendarSaveEventHandler : ");
                object[] syncTaskDeviceItem = sender as Object[];
                SyncTaskDeviceServer std = syncTaskDeviceItem[0] as SyncTaskDeviceServer;
                SyncTaskItem sti = (SyncTaskItem)syncTaskDeviceItem[1];

                if (sti == SyncTaskItem.Calendar)
                    CalendarNeedSaveCount++;
                List<SyncTaskDeviceServer> stdCol = syncDeviceCol.Where(c => c.IsCalendarSync).ToList();

                if (CalendarNeedSaveCount == stdCol.Count && sti == SyncTaskItem.Calendar)
                {
                    ObservableCollection<MergeDataEntry> mergeDataEntries = new ObservableCollection<MergeDataEntry>();
                    if (isSource)
                    {
                        foreach (MergeDataEntry m in stdCol[0].LocalMergeCol[SyncTaskItem.Calendar])
                        {
                            mergeDataEntries.Add(m);
                        }
                        if (stdCol.Count == 2)
                        {
                            foreach (MergeDataEntry m in stdCol[1].LocalMergeCol[SyncTaskItem.Calendar])
                            {
                                if (mergeDataEntries.All(c => c.itemPath != m.itemPath))
                                {
                                    mergeDataEntries.Add(m);
                                }
                            }
                        }
                    }
                    else
                    {
                        foreach (MergeDataEntry m in stdCol[0].DestinationMergeCol[SyncTaskItem.Calendar])
                        {
                            mergeDataEntries.Add(m);
                        }
                    }
                    lock (std.lockObj)
                    {
                        if (isSource)
                        {
                            std.isM2Complete = false;
                            std.isRecieveM3 = false;
                        }
                        else
                            std.isSendM3 = false;
                    }

                    if (isSource)
                        LocalSyncMetaData.CalendarDataSource.localUpdateDataCollWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(std.SourceOutLookDataCollCompleted);
                    else
                        LocalSyncMetaData.CalendarDataSource.localUpdateDataCollWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(std.DestinationOutLookDataCollCompleted);
                    LocalSyncMetaData.CalendarDataSource.localUpdateDataCollWorker.RunWorkerAsync(mergeDataEntries);
                }
                
            }
        }

        /// <summary>
        /// sender is the SyncTaskItem whose data source failed. Each local source of that type with
        /// isError set sends its errorID to every device and shows its errorMessage. A source
        /// without isError is ignored.
        /// </summary>
        public void stds_OutLookErrorEventHandler(object sender,EventArgs e)
        {

            SyncTaskItem taskItem = (SyncTaskItem)sender;

            foreach (DataBase db in LocalDataSourceCol)
            {
                if (db.watchType == taskItem)
                {
                    if (db.isError)
                    {
                        foreach(SyncTaskDeviceServer std in syncDeviceCol)
                        {
                            WorkSpaceViewModel.serverNetWork.SendErrorMessage(std.DeviceGUID, db.errorID, string.Empty);
                        }
                        ErrorMsg = db.errorMessage;
                        ErrorMsgPair = ErrorMsg;
                        mainPageVM.IsClientConfFail = true;
                    }
                }
            }
        }
        /// <summary>
        /// Delete entries shown to the user, created on first read. SendDestDeleteTables only
        /// checks whether it holds anything.
        /// </summary>
        private ObservableCollection<DeleteTable> _localDeleteTableCol;
        public ObservableCollection<DeleteTable> LocalDeleteTableCol
        {
            get
            {
                if (_localDeleteTableCol == null)
                    _localDeleteTableCol = new ObservableCollection<DeleteTable>();
                return _localDeleteTableCol;
            }
        }

        private bool _isShowDeleteTable = false;

        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the value is the same.
        /// </summary>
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
        /// SendKnowledageHandler
        /// </summary>
        /// <param name="g"></param>
        public void SendSyncKnowledge(Guid g)
        {
            // Called as each device finishes its first step of the run. If no metadata is loaded,
            // the call is ignored.
            if (LocalSyncMetaData == null)
                return;
            
            bool allFinish = true;

            // Device g is marked, and every device's flag is folded into allFinish, so only the
            // call that completes the last device goes on. With no devices the loop is empty and
            // allFinish stays true.
            lock (thisLock)
            {
                foreach (SyncTaskDeviceServer std in syncDeviceCol)
                {
                    if (std.DeviceGUID == g)
                    {
                        std.FinishSyncInit = true;
                    }

                    allFinish = allFinish && std.FinishSyncInit;
                }
                Console.WriteLine("All Finish ? " + allFinish);
            }
            if (allFinish)
            {
                // Data sources and device hooks must exist before FTP starts and knowledge goes
                // out. If they cannot be built, the devices have already been told of the error
                // and the run stops here.
                if (!CreateLocalDataSourceCol(g))
                    return;
                WorkSpaceViewModel.serverNetWork.FTPStart();

                // With nothing to sync, each device gets SyncComplete straight away and the run
                // ends.
                if (HasSyncItem)
                {
                    foreach (SyncTaskDeviceServer std in syncDeviceCol)
                    {
                        std.SendCurCollectKnowledge();
                    }
                }
                else
                {
                    foreach (SyncTaskDeviceServer std in syncDeviceCol)
                    {
                        std.SendSyncComplete();
                    }

                    CurSyncTaskState = SyncTaskState.SyncComplete;
                }
            }
        }

        /// <summary>
        /// Fires when any device finishes collecting. Only the call that finds every device in
        /// SyncTaskCollectDataState.Complete builds the tables, and with no devices allComplete
        /// stays true.
        /// </summary>
        private void CollectDestinationDataCompleteEventHandler(object sender, EventArgs e)
        {
            bool allComplete = true;
            lock (thisLock)
            {
                foreach (SyncTaskDeviceServer std in syncDeviceCol)
                {
                    allComplete = allComplete && std.CurSyncTaskCollectDataState == SyncTaskCollectDataState.Complete;
                }
                Console.WriteLine("All Complete ? " + allComplete);
            }
            
            if (allComplete)
            {
                // The state moves to MakeSyncTable before the tables are built.
                CurSyncTaskState = SyncTaskState.MakeSyncTable;
                Dictionary<SyncTaskItem, ObservableCollection<ObservableCollection<MergeDataEntry>>> sourceMergeCol = new Dictionary<SyncTaskItem, ObservableCollection<ObservableCollection<MergeDataEntry>>>();
                // sourceMergeCol maps each local source's item to the LocalMergeCol lists of the
                // devices that have a list for that item.
                foreach (DataBase db in LocalDataSourceCol)
                {
                    SyncTaskItem sti = db.watchType;
                    ObservableCollection<ObservableCollection<MergeDataEntry>> localMergeCols = new ObservableCollection<ObservableCollection<MergeDataEntry>>();

                    foreach (SyncTaskDeviceServer std in syncDeviceCol)
                    {
                        if (std.LocalMergeCol.Keys.Contains(sti))
                        {
                            localMergeCols.Add(std.LocalMergeCol[sti]);
                        }
                    }
                    sourceMergeCol.Add(sti, localMergeCols);
                }

                Dictionary<SyncTaskItem, ObservableCollection<ObservableCollection<MergeDataEntry>>> destinationMergeCol = new Dictionary<SyncTaskItem, ObservableCollection<ObservableCollection<MergeDataEntry>>>();

                // For each item, the first list is GetLocalUpdateTable's result for those
                // per-device local lists, followed by each device's DestinationMergeCol for the
                // item. GetMergeTable then merges them into one update list and fills
                // conflictCollection.
                foreach (KeyValuePair<SyncTaskItem, ObservableCollection<ObservableCollection<MergeDataEntry>>> dict in sourceMergeCol)
                {
                    ObservableCollection<ObservableCollection<MergeDataEntry>> destMergeEntry = new ObservableCollection<ObservableCollection<MergeDataEntry>>();
                    destMergeEntry.Add(PELRAVELMetaDataStore.GetLocalUpdateTable(dict.Value));

                    foreach (SyncTaskDeviceServer std in syncDeviceCol)
                    {
                        if (std.DestinationMergeCol.Keys.Contains(dict.Key))
                        {
                            destMergeEntry.Add(std.DestinationMergeCol[dict.Key]);
                        }
                    }
                    destinationMergeCol.Add(dict.Key, destMergeEntry);
                }

                // Both tables are cleared so that a repeat of this step starts empty.
                FinalUpdateTable.Clear();
                FinalConflictTable.Clear();

                foreach (KeyValuePair<SyncTaskItem, ObservableCollection<ObservableCollection<MergeDataEntry>>> dict in destinationMergeCol)
                {
                    ObservableCollection<ObservableCollection<MergeDataEntry>> conflictCollection = new ObservableCollection<ObservableCollection<MergeDataEntry>>();
                    FinalUpdateTable.Add(dict.Key, PELRAVELMetaDataStore.GetMergeTable(dict.Value, ref conflictCollection));

                    //---根据改天不同的情况 进行 conflict 重新分组

                    ObservableCollection<ObservableCollection<MergeDataEntry>> unresolvedConflicts = new ObservableCollection<ObservableCollection<MergeDataEntry>>();
                    // A conflict group made only of deletions has a single outcome, so its first
                    // entry goes into the update table as a plain delete. Example: a file deleted
                    // on two devices gives a group of two Deleted entries, and one delete is
                    // applied. A group with any create or change stays unresolved.
                    foreach (var conflictGroup in conflictCollection)
                    {
                        if (conflictGroup.All(c => c.FileChangedFlage == WatcherChangeTypes.Deleted))
                        {
                            FinalUpdateTable[dict.Key].Add(conflictGroup.First());
                        }
                        else
                        {
                            unresolvedConflicts.Add(conflictGroup);
                        }
                    }
                    FinalConflictTable.Add(dict.Key, unresolvedConflicts);
                }

                if (conflictTableCompleteEvent != null)
                    conflictTableCompleteEvent(this, new EventArgs());
            }
        }

        /// <summary>
        /// Builds a new dictionary instead of sorting in place. The second OrderBy sets the main
        /// key, so entries end up ordered by replicaId. Because OrderBy is stable, entries with the
        /// same replicaId keep their replicaTickes order.
        /// </summary>
        private void makeFinalSyncUpdateDist()
        {
            Dictionary<SyncTaskItem, ObservableCollection<MergeDataEntry>> sortedUpdateTable =
                new Dictionary<SyncTaskItem, ObservableCollection<MergeDataEntry>>();

            foreach (KeyValuePair<SyncTaskItem, ObservableCollection<MergeDataEntry>> updateTable in FinalUpdateTable)
            {
                List<MergeDataEntry> sortedEntries = updateTable.Value.OrderBy(c => c.replicaTickes).OrderBy(c => c.replicaId).ToList();

                sortedUpdateTable.Add(updateTable.Key, new ObservableCollection<MergeDataEntry>(sortedEntries));
            }

            FinalUpdateTable = sortedUpdateTable;
        }


        /// <summary>
        /// Returns false when the person-info checks fail, after telling every device and flagging
        /// the main page. Otherwise it builds LocalDataSourceCol, the knowledge map and the device
        /// hooks, and stops the watchers.
        /// </summary>
        public bool CreateLocalDataSourceCol(Guid g)
        {
            Console.WriteLine("CreateLocalDataSourceCol");
            // This only announces the state; the setter starts nothing for CollectDestinationData.
            CurSyncTaskState = SyncTaskState.CollectDestinationData;

            LocalDataSourceCol = new ObservableCollection<DataBase>();

            // Without a person-info binding, contact, calendar or favorites sync cannot run. Each
            // device gets an error, and the method returns false before any data source is set up.
            if (!SyGroup.IsPersonInfoBind)
            {
                if (IsCalendarSync || IsContactSync || IsMyFavoriteSync)
                {
                    foreach (SyncTaskDeviceServer std in syncDeviceCol)
                    {
                        WorkSpaceViewModel.serverNetWork.SendErrorMessage(std.DeviceGUID, (ushort)DataProvider.QueryData.A000009_NOT_PERSONINFO_BIND, string.Empty);
                    }
                    ErrorMsg = DataProvider.GetTranslatedStr(DataProvider.QueryData.A000009_NOT_PERSONINFO_BIND);
                    ErrorMsgPair = ErrorMsg;
                    mainPageVM.IsClientConfFail = true;

                    return false;
                }
            }
            else
            {
                // Contact or calendar sync needs the matching data source in the metadata, and one
                // missing source fails the whole call.
                if ((IsContactSync && LocalSyncMetaData.ContactDataSource == null) ||
                    (IsCalendarSync && LocalSyncMetaData.CalendarDataSource == null))
                {
                    foreach (SyncTaskDeviceServer std in syncDeviceCol)
                    {
                        WorkSpaceViewModel.serverNetWork.SendErrorMessage(std.DeviceGUID, (ushort)DataProvider.QueryData.A0000011_NOT_PERSONINFO, string.Empty);
                    }
                    ErrorMsg = DataProvider.GetTranslatedStr(DataProvider.QueryData.A0000011_NOT_PERSONINFO);
                    ErrorMsgPair=ErrorMsg;
                    mainPageVM.IsClientConfFail = true;
                    return false;
                }

                if (IsContactSync && LocalSyncMetaData.ContactDataSource != null)
                {
                    LocalDataSourceCol.Add(LocalSyncMetaData.ContactDataSource);
                    // A source gets UpdateInitFolder as its progress callback only when it has
                    // none, so a callback set earlier is kept.
                    if (LocalSyncMetaData.ContactDataSource.info == null)
                    {
                        LocalSyncMetaData.ContactDataSource.info = new DataBase.UpdateInfo(this.UpdateInitFolder);
                    }
                }

                if (IsCalendarSync && LocalSyncMetaData.CalendarDataSource != null)
                {
                    LocalDataSourceCol.Add(LocalSyncMetaData.CalendarDataSource);
                    if (LocalSyncMetaData.CalendarDataSource.info == null)
                    {
                        LocalSyncMetaData.CalendarDataSource.info = new DataBase.UpdateInfo(this.UpdateInitFolder);
                    }
                }

                if (IsMyFavoriteSync)
                {
                    LocalDataSourceCol.Add(LocalSyncMetaData.MyFavoriteDataSource);
                }

            }

            // Music, photo, video and folder sources are added whatever the person-info state is.
            if (IsMusicSync)
            {
                LocalDataSourceCol.Add(LocalSyncMetaData.MusicDataSource);
            }

            if (IsPhotoSync)
            {
                LocalDataSourceCol.Add(LocalSyncMetaData.PhotoDataSource);
            }

            if (IsVideoSync)
            {
                LocalDataSourceCol.Add(LocalSyncMetaData.VideoDataSource);
            }

            if (IsSyncFolderSync)
            {
                LocalDataSourceCol.Add(LocalSyncMetaData.SyncFolderDataSource);
            }
            
            // Knowledge is gathered per item from each non-null source, and InitFolder shows each
            // item's name as it goes. Dictionary.Add throws if two sources share a watchType.
            Dictionary<SyncTaskItem, Knowledge> knowledgeCol = new Dictionary<SyncTaskItem, Knowledge>();

            foreach (DataBase db in LocalDataSourceCol)
            {
                if (db != null)
                {
                    InitFolder = db.watchType.ToString();
                    knowledgeCol.Add(db.watchType, db.GetKnowledge());
                }
            }

            // Each device gets the knowledge pool, the collection-complete hook,
            // GetLocalUpdateTable as its update-table source, its receive handlers for this role,
            // and the completion and delete-notify callbacks. Only the source listens for
            // DestDeleteOkEvent.
            foreach (SyncTaskDeviceServer std in syncDeviceCol)
            {
                std.makeSyncTaskPool(knowledgeCol);

                std.CollectDestinationDataCompleteEvent += new EventHandler(this.CollectDestinationDataCompleteEventHandler);
                std.getLocalUpdateTable = this.GetLocalUpdateTable;
                std.makeRecieveEventHandler(isSource);
               
                std.syncCompleteDeleget = this.syncCompleteEventHandler;
                std.isDeleteNotify = this.isDeleteNotifyEventHandler;
                if (isSource)
                    std.DestDeleteOkEvent += new EventHandler(this.std_DestDeleteOkEvent);
            }
            
            Console.WriteLine("Stop watcher");

            // Removing the handler before adding it keeps a single OnSyncInterrupt subscription
            // per watcher when this runs again. EndWatcher is called after the hook is in place.
            foreach (DataBase db in LocalDataSourceCol)
            {
                db.watcher.OnSyncInterrupt -= new SyncMetaData.Watcher.dlg_OnSyncInterrupt(this.watcher_OnSyncInterrupt);
                db.watcher.OnSyncInterrupt += new SyncMetaData.Watcher.dlg_OnSyncInterrupt(this.watcher_OnSyncInterrupt);
                db.EndWatcher();
            }
            return true;
        }

        /// <summary>
        /// Raised by a data source's watcher with a file path. Every device gets
        /// ServerFileChangedSyncInterrupted with that path and a translated text, and the run is
        /// set to SyncComplete.
        /// </summary>
        public void watcher_OnSyncInterrupt(string filepath)
        {

            foreach (SyncTaskDeviceServer std in syncDeviceCol)
            {
                WorkSpaceViewModel.serverNetWork.SendErrorMessage(std.DeviceGUID, (ushort)DataProvider.QueryData.ServerFileChangedSyncInterrupted, ", " + filepath + " " + DataProvider.GetTranslatedStr(DataProvider.QueryData.A0000053_SOURCE_NOT_EXIST));
            }
            CurSyncTaskState = SyncTaskState.SyncComplete;
        }

        #region 同步

        /// <summary>
        /// Sends the item at curSyncEachItemIndex, or ends the run when the index is past the last
        /// item. The progress text and percentage are reset for each item.
        /// </summary>
        private void SendSyncEachItem()
        {
            if (this.CurSyncTaskState != SyncTaskState.SyncEachItem)
            {
                this.CurSyncTaskState = SyncTaskState.SyncEachItem;
            }

            this.InitFolder = "";
            this.InitProgress = 0;
            if (FinalUpdateTable.Count > curSyncEachItemIndex)
            {
                
                // The item is picked by its position among the keys, so index 0 is the first key
                // of the sorted table.
                curSyncEachItem = FinalUpdateTable.Keys.ElementAt(curSyncEachItemIndex);
                curUpdateItemIndex = 0;

                InitFolder = DataProvider.GetTranslatedStr(SyncTaskDevice.GetQueryData(curSyncEachItem));
                InitProgress = 0;

                // The wait set is rebuilt: each device that needs this item is added and hooked
                // for DestUpdateTableStateOKEvent, and the entries wait until all of them answer.
                PreDestSyncDataDevices.Clear();
                foreach (SyncTaskDeviceServer std in syncDeviceCol)
                {
                    if (std.isSyncTaskItemNeedSync(curSyncEachItem))
                    {
                        std.curSyncTaskState = SyncTaskState.SyncEachItem;
                        PreDestSyncDataDevices.Add(std.DeviceGUID);
                        std.DestUpdateTableStateOKEvent += new EventHandler(this.std_DestUpdateTableStateOKEvent);
                    }
                }

                // Every device, whether it needs the item or not, gets the item's entry count.
                foreach (SyncTaskDeviceServer std in syncDeviceCol)
                {
                    std.SendDestUpdateTableCount(curSyncEachItem, (uint)FinalUpdateTable[curSyncEachItem].Count);
                }
            }
            else
            {
                // No items are left. Watchers restart without the interrupt hook, each source's
                // data is written to a text file named after its item in a Debug folder under the
                // common documents folder, every device gets SyncComplete and the state ends.
                Console.WriteLine("Source Finish Sync");

                string debugPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments);
                debugPath = System.IO.Path.Combine(debugPath, "PELRAVEL//DataSync//Debug");
                if (!System.IO.Directory.Exists(debugPath))
                {
                    System.IO.Directory.CreateDirectory(debugPath);
                }
                Console.WriteLine("Finish Sync Open Watcher");
                foreach (DataBase db in LocalDataSourceCol)
                {
                    db.watcher.OnSyncInterrupt -= new SyncMetaData.Watcher.dlg_OnSyncInterrupt(this.watcher_OnSyncInterrupt);
                    db.BeginWatcher();
                    db.data.PrintData(System.IO.Path.Combine(debugPath, db.watchType.ToString() + ".txt"));
                }

                foreach (SyncTaskDeviceServer std in syncDeviceCol)
                {
                    std.SendSyncComplete();
                }

                CurSyncTaskState = SyncTaskState.SyncComplete;
            }
        }

        /// <summary>
        /// Wait set shared by the delete step, the per-item count step and each entry. It holds the
        /// GUIDs still to answer; each answering handler removes one under thisLock and goes on
        /// only when the set is empty.
        /// </summary>
        ObservableCollection<Guid> PreDestSyncDataDevices = new ObservableCollection<Guid>();

        /// <summary>
        /// Each device's handler is removed once it answers, so that device cannot count twice.
        /// Removing a GUID that is not in the set changes nothing. The last answer starts the
        /// item's first entry.
        /// </summary>
        private void std_DestUpdateTableStateOKEvent(object sender, EventArgs e)
        {
            lock (thisLock)
            {

                SyncTaskDeviceServer std = sender as SyncTaskDeviceServer;
                std.DestUpdateTableStateOKEvent -= this.std_DestUpdateTableStateOKEvent;
                if (PreDestSyncDataDevices.Contains(std.DeviceGUID))
                {
                    PreDestSyncDataDevices.Remove(std.DeviceGUID);
                }
                Console.WriteLine("Not recieve.Count : " + PreDestSyncDataDevices.Count);
                if (PreDestSyncDataDevices.Count != 0)
                    return;
            }
            Console.WriteLine("All M4 recieve");
            if (PreDestSyncDataDevices.Count == 0)
            {
                SendEachItemToSyncDataDevice();
            }
        }


        /// <summary>
        /// Sends the entry at curUpdateItemIndex: waiting devices are added and hooked for
        /// completion, every device gets the entry, and then ExecuteCurUpdateItem acts on it here.
        /// Past the last entry, the item's group sync times are stamped and the next item starts,
        /// so an item with no entries moves on at once.
        /// </summary>
        private void SendEachItemToSyncDataDevice()
        {
            if (FinalUpdateTable[curSyncEachItem].Count > curUpdateItemIndex)
            {
                curUpdateItem = FinalUpdateTable[curSyncEachItem].ElementAt(curUpdateItemIndex);

                foreach (SyncTaskDeviceServer std in syncDeviceCol)
                {
                    if (std.isSyncTaskItemNeedSync(curSyncEachItem))
                    {
                        PreDestSyncDataDevices.Add(std.DeviceGUID);
                    }
                }

                foreach (SyncTaskDeviceServer std in syncDeviceCol)
                {
                    if (std.isSyncTaskItemNeedSync(curSyncEachItem))
                    {
                        std.DestUpdateTableItemCompleteEvent += new EventHandler(this.std_DestUpdateTableItemCompleteEvent);
                    }
                }

                foreach (SyncTaskDeviceServer std in syncDeviceCol)
                {
                    std.SendDestUpdateTableItem(curSyncEachItem, curUpdateItem);
                }

                ExecuteCurUpdateItem();

            }
            else
            {
                UpdateGroupSyncTime(curSyncEachItem);
                curSyncEachItemIndex++;
                SendSyncEachItem();
            }
        }

        //更新Sync.xml中的同步时间 for Device and Group 
        public void UpdateGroupSyncTime(SyncTaskItem sti)
        {
            // Stamps the current time on every task device found in the group, then reads all the
            // group's devices and skips DateTime.MinValue as never synced. The earliest remaining
            // time becomes the group's sync time and the latest its maximum; if none remain, both
            // are MinValue. Example: times of 10:00, never and 12:00 give 10:00 and 12:00.
            DateTime dt = DateTime.Now;
            foreach (SyncTaskDeviceServer std in syncDeviceCol)
            {
                SyncDevice sd = SyGroup.GetDeviceByGuid(std.DeviceGUID);
                if (sd != null)
                {
                    sd.UpdateSyncTime((int)sti, dt);
                }
            }

            // 获取第一个同步时间最晚的同步设备所在的时间
            DateTime earliestSyncTime = DateTime.MaxValue;
            foreach (SyncDevice device in SyGroup.GetDevices())
            {
                DateTime deviceSyncTime = device.GetSyncTimeBySyncTaskItem((int)sti);
                if (deviceSyncTime != DateTime.MinValue)
                    earliestSyncTime = earliestSyncTime > deviceSyncTime ? deviceSyncTime : earliestSyncTime;
            }

            earliestSyncTime = earliestSyncTime == DateTime.MaxValue ? DateTime.MinValue : earliestSyncTime;

            DateTime latestSyncTime = DateTime.MinValue;
            foreach (SyncDevice device in SyGroup.GetDevices())
            {
                DateTime deviceSyncTime = device.GetSyncTimeBySyncTaskItem((int)sti);
                if (deviceSyncTime != DateTime.MinValue)
                    latestSyncTime = latestSyncTime < deviceSyncTime ? deviceSyncTime : latestSyncTime;
            }

            SyGroup.UpdateSyncTimeMax((int)sti, latestSyncTime);

            Console.WriteLine(sti.ToString() + " Write Last Sync Time : " + earliestSyncTime);
            SyGroup.UpdateSyncTime((int)sti, earliestSyncTime);
        }

        /// <summary>
        /// Acts on curUpdateItem for every waiting device. It works on a copy of the wait set, so
        /// removals by the completion handler do not change the list being walked.
        /// </summary>
        private void ExecuteCurUpdateItem()
        {
            ObservableCollection<Guid> deviceGuids = new ObservableCollection<Guid>(PreDestSyncDataDevices.ToList());

            // An entry that came from this machine is pushed out: the devices are told to delete
            // the file, or to fetch it by FTP download.
            if (curUpdateItem.deviceShortID == LocalSyncMetaData._deviceShortID)
            {
                if (curUpdateItem.FileChangedFlage == WatcherChangeTypes.Deleted)
                {
                    foreach (Guid g in deviceGuids)
                    {
                        SyncTaskDeviceServer std = syncDeviceCol.First(c => c.DeviceGUID == g);
                        std.SendUpdateItemDelete();
                    }
                }

                if (curUpdateItem.FileChangedFlage == System.IO.WatcherChangeTypes.Created ||
                    curUpdateItem.FileChangedFlage == System.IO.WatcherChangeTypes.Changed)
                {
                    foreach (Guid g in deviceGuids)
                    {
                        SyncTaskDeviceServer std = syncDeviceCol.First(c => c.DeviceGUID == g);
                        std.SendUpdateItemFTPDownload();
                    }
                }
            }
            else
            {
                // The sync itself deletes or uploads this file here. It is marked for the watcher,
                // as on the destination side, so that it does not interrupt the run.
                LocalDataSourceCol.First(c => c.watchType == curSyncEachItem).watcher.SetSyncingFile(System.IO.Path.Combine(getLocalPathByTaskItem(curSyncEachItem), curUpdateItem.itemPath));
                // A remote deletion first removes the local file, only if the file lies inside the
                // item's folder and exists, and then tells every waiting device to delete it.
                if (curUpdateItem.FileChangedFlage == WatcherChangeTypes.Deleted)
                {
                    string localFolder = getLocalPathByTaskItem(curSyncEachItem);
                    string localFile = System.IO.Path.Combine(localFolder, curUpdateItem.itemPath);
                    if (IsInsideFolder(localFolder, localFile) && System.IO.File.Exists(localFile))
                    {
                        System.IO.File.Delete(localFile);
                    }
                    foreach (Guid g in deviceGuids)
                    {
                        SyncTaskDeviceServer std = syncDeviceCol.First(c => c.DeviceGUID == g);
                        std.SendUpdateItemDelete();
                    }
                }

                // A remote create or change is fetched from the device whose GUID bytes 12 to 15,
                // read as an Int32, equal the entry's deviceShortID, and that device is asked to
                // upload. First throws when no device matches, and the catch then asks every
                // waiting device to download instead.
                if (curUpdateItem.FileChangedFlage == System.IO.WatcherChangeTypes.Created ||
                    curUpdateItem.FileChangedFlage == System.IO.WatcherChangeTypes.Changed)
                {
                    try
                    {
                        SyncTaskDeviceServer std = syncDeviceCol.First(c => curUpdateItem.deviceShortID == BitConverter.ToInt32(c.DeviceGUID.ToByteArray(), 12));
                        std.SendUpdateItemFTPUpload();
                    }
                    catch (Exception)
                    {
                        foreach (Guid g in deviceGuids)
                        {
                            SyncTaskDeviceServer std = syncDeviceCol.First(c => c.DeviceGUID == g);
                            std.SendUpdateItemFTPDownload();
                        }
                    }

                    

                }
            }
        }

        /// <summary>
        /// Each device's completion removes its handler and its GUID. While others are still
        /// waiting, an entry that came from this machine simply waits; for a remote create or
        /// change, the remaining devices are then told to download the file.
        /// </summary>
        private void std_DestUpdateTableItemCompleteEvent(object sender, EventArgs e)
        {
            lock (thisLock)
            {
                SyncTaskDeviceServer std = sender as SyncTaskDeviceServer;
                std.DestUpdateTableItemCompleteEvent -= this.std_DestUpdateTableItemCompleteEvent;
                if (PreDestSyncDataDevices.Contains(std.DeviceGUID))
                {
                    PreDestSyncDataDevices.Remove(std.DeviceGUID);
                }

                if (PreDestSyncDataDevices.Count != 0)
                {
                    if (curUpdateItem.deviceShortID == LocalSyncMetaData._deviceShortID)
                    {
                        return;
                    }

                    if (curUpdateItem.FileChangedFlage == System.IO.WatcherChangeTypes.Created ||
                        curUpdateItem.FileChangedFlage == System.IO.WatcherChangeTypes.Changed)
                    {
                        foreach (Guid g in PreDestSyncDataDevices)
                        {
                            SyncTaskDeviceServer stdTmp = syncDeviceCol.First(c => c.DeviceGUID == g);
                            stdTmp.SendUpdateItemFTPDownload();
                        }
                    }

                    return;
                }
            }
            // Once all have answered, a remote deletion is applied to the local file again if it
            // still exists, and a failed delete is only logged. The metadata is updated, the
            // watcher's syncing mark is cleared and progress is computed, for example 3 of 12
            // entries gives 25. Then the next entry is sent.
            if (PreDestSyncDataDevices.Count == 0)
            {
                if (curUpdateItem.FileChangedFlage == WatcherChangeTypes.Deleted)
                {
                    if (curUpdateItem.deviceShortID != LocalSyncMetaData._deviceShortID)
                    {
                        string SourcePath = getLocalPathByTaskItem(curSyncEachItem);
                        string destFilePath = System.IO.Path.Combine(SourcePath, curUpdateItem.itemPath);
                        if (IsInsideFolder(SourcePath, destFilePath) && System.IO.File.Exists(destFilePath))
                        {
                            try
                            {
                                System.IO.File.Delete(destFilePath);
                            }
                            catch (Exception)
                            {
                                Console.WriteLine("Delete failed!");
                            }
                            
                        }
                    }
                }
                
                DataBase dB = LocalDataSourceCol.First(c => c.watchType == curSyncEachItem);

                dB.UpdateMetadata(curUpdateItem);
                dB.watcher.ClearSyncingFile();

                ++curUpdateItemIndex;
                this.InitFolder = DataProvider.GetTranslatedStr(SyncTaskDevice.GetQueryData(curSyncEachItem));
                this.InitProgress = Convert.ToInt32((double)curUpdateItemIndex / (double)FinalUpdateTable[curSyncEachItem].Count * 100);
                
                SendEachItemToSyncDataDevice();
            }
        }

        /// <summary>
        /// Maps an item to its local folder: contact and calendar sit under common documents,
        /// favorites come from the system Favorites folder, and media and documents come from the
        /// group's paths. Any other item gives an empty string.
        /// </summary>
        private string getLocalPathByTaskItem(SyncTaskItem sti)
        {
            string SourcePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments);
            switch (sti)
            {
                case SyncTaskItem.Contact:
                    return System.IO.Path.Combine(SourcePath, "PELRAVEL//DataSync//Contact");
                case SyncTaskItem.Calendar:
                    return System.IO.Path.Combine(SourcePath, "PELRAVEL//DataSync//Calendar");
                case SyncTaskItem.MyFavorite:
                    return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Favorites);
                case SyncTaskItem.Music:
                    return SyGroup.MusicPath;
                case SyncTaskItem.Picture:
                    return SyGroup.PhotoPath;
                case SyncTaskItem.Video:
                    return SyGroup.VideoPath;
                case SyncTaskItem.Document:
                    return SyGroup.SyncFolderPath;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Resolves both paths and checks that the file lies under the folder. A separator is
        /// appended so that C:\Music2\a.mp3 does not count as inside C:\Music, and the test ignores
        /// case. An empty folder means the current directory, and any path error gives false.
        /// Example: C:\Music with C:\Music\..\x.txt resolves to C:\x.txt and gives false.
        /// </summary>
        private static bool IsInsideFolder(string folder, string filePath)
        {
            try
            {
                string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    root += Path.DirectorySeparatorChar;
                }
                string full = Path.GetFullPath(filePath);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region UpdateProgress

        private string _initFolder = string.Empty;

        /// <summary>
        /// Given to the contact and calendar sources as DataBase.UpdateInfo, so they can put text
        /// into InitFolder.
        /// </summary>
        public void UpdateInitFolder(string str)
        {
            this.InitFolder = str;
        }

        /// <summary>
        /// Progress text. Its setter, like those of ErrorMsg and InitProgress, raises
        /// PropertyChanged on every write.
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
        public string ErrorMsg
        {
            get
            {
                return _errorMsg;
            }
            set
            {
                _errorMsg = value;
                OnPropertyChanged("ErrorMsg");
            }
        }

        private int _initProgress = 0;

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
        /// sender is the item whose entry count arrived. The state enters SyncEachItem if needed,
        /// and the progress is reset for that item.
        /// </summary>
        public void RecieveSourceUpdateTableCountEventHandler(object sender, EventArgs e)
        {
            if (this.CurSyncTaskState != SyncTaskState.SyncEachItem)
            {
                this.CurSyncTaskState = SyncTaskState.SyncEachItem;
            }

            this.InitFolder = DataProvider.GetTranslatedStr(SyncTaskDevice.GetQueryData((SyncTaskItem)sender));
            this.InitProgress = 0;
        }
        #endregion

        #region Temp File
        /// <summary>
        /// Backup folder for local files that an incoming file is about to replace.
        /// </summary>
        private string TempFolder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments), "PELRAVEL\\DataSync\\Temp");
        /// <summary>
        /// Moves the existing local file into the temp folder under a name built from the current
        /// time, down to the second, and the relative path with backslashes turned into
        /// underscores, so a\b.mp3 becomes temp, the timestamp, then _a_b.mp3. If no local file
        /// exists, only LastTmpFilePath is cleared. A path outside the folder or any IO error
        /// clears both paths and returns false.
        /// </summary>
        private bool MoveUpdateItemToTmpFile(string directory, string filename)
        {
            try
            {
                LastTmpFilePath = TempFolder + "\\" + "temp" + String.Format("{0:yyyyMMddHHmmss}", DateTime.Now) + "_" + filename.Replace("\\","_");
                LastFilePath = directory + "\\" + filename;
                if (!IsInsideFolder(directory, LastFilePath))
                {
                    LastTmpFilePath = string.Empty;
                    LastFilePath = string.Empty;
                    return false;
                }
                if (!System.IO.Directory.Exists(TempFolder))
                {
                    System.IO.Directory.CreateDirectory(TempFolder);
                }
                if (System.IO.File.Exists(LastFilePath))
                {
                    System.IO.File.Move(LastFilePath, LastTmpFilePath);
                }
                else
                {
                    LastTmpFilePath = string.Empty;
                }
            }
            catch
            {
                LastTmpFilePath = string.Empty;
                LastFilePath = string.Empty;
                return false;
            }
            return true;
        }
        /// <summary>
        /// The single pending backup: the original file path and its copy in the temp folder. A
        /// later backup overwrites both.
        /// </summary>
        private string LastTmpFilePath = string.Empty;
        private string LastFilePath = string.Empty;

        /// <summary>
        /// Puts a backup back, and does nothing when no backup is recorded. The incoming file is
        /// deleted and the backup moved back; with no backup copy, as for a file that was new, only
        /// the delete happens. Errors are swallowed, and the paths and syncing mark are always
        /// cleared.
        /// </summary>
        public void RestoreFromTempFile()
        {
            if (string.IsNullOrEmpty(LastFilePath) && string.IsNullOrEmpty(LastTmpFilePath)) return;
            DataBase TaskItemDB = null;
            try
            {
                try
                {
                    foreach (SyncTaskDeviceServer std in syncDeviceCol)
                    {
                        if (LocalDataSourceCol != null && LocalDataSourceCol.Count > 0)
                        {
                            TaskItemDB = LocalDataSourceCol.First(c => c.watchType == std.GetCurSyncEachItem());
                        }
                        // Only the first device's current item is used to find the data source,
                        // whose watcher marks the file as syncing; the break ends the loop after
                        // one pass.
                        break;
                    }
                }
                catch
                {
                }
                if (TaskItemDB != null)
                {
                    TaskItemDB.watcher.SetSyncingFile(LastFilePath);
                }
                if (System.IO.File.Exists(LastFilePath))
                {
                    System.IO.File.Delete(LastFilePath);
                }
                if (System.IO.File.Exists(LastTmpFilePath))
                {
                    System.IO.File.Move(LastTmpFilePath, LastFilePath); 
                }
            }
            catch
            {
            }
            finally
            {
                LastFilePath = string.Empty;
                LastTmpFilePath = string.Empty;
                if (TaskItemDB != null)
                {
                    TaskItemDB.watcher.ClearSyncingFile();
                }
            }
        }
        /// <summary>
        /// Drops the backup once the incoming file is in place, ignoring errors, and forgets both
        /// paths.
        /// </summary>
        private void RemoveTempFile()
        {
            try
            {
                if (System.IO.File.Exists(LastTmpFilePath))
                {
                    System.IO.File.Delete(LastTmpFilePath);
                }
            }
            catch
            {
            }
            finally
            { 
                LastFilePath = string.Empty;
                LastTmpFilePath=string.Empty;
            }
        }
        #endregion
        /// <summary>
        /// A device asks to upload an entry. On the source, the state assignment also starts the
        /// per-item run through the setter. For a remote create or change, the file is marked as
        /// syncing and the current local file is backed up. If that fails, the device gets an error
        /// and the run ends without M34; otherwise M34 is sent.
        /// </summary>
        public void RecieveRemoteUploadFileRequestEventHandler(object sender, UpdateMergeEntryEventArgs e)
        {           
            if (this.CurSyncTaskState != SyncTaskState.SyncEachItem)
            {
                this.CurSyncTaskState = SyncTaskState.SyncEachItem;
            }
            SyncTaskDeviceServer std = sender as SyncTaskDeviceServer;
            if(e.mergeDataEntry.deviceShortID != LocalSyncMetaData._deviceShortID)
            {
                if(e.mergeDataEntry.FileChangedFlage == System.IO.WatcherChangeTypes.Created ||
                    e.mergeDataEntry.FileChangedFlage == System.IO.WatcherChangeTypes.Changed)
                {
                  
                    DataBase TmpDB = LocalDataSourceCol.First(c => c.watchType == e.syncTaskItem);
                    if (TmpDB != null)
                        TmpDB.watcher.SetSyncingFile(Path.Combine(getLocalPathByTaskItem(e.syncTaskItem),e.mergeDataEntry.itemPath));
                    if (!MoveUpdateItemToTmpFile(getLocalPathByTaskItem(e.syncTaskItem), e.mergeDataEntry.itemPath))
                    {
                        WorkSpaceViewModel.serverNetWork.SendErrorMessage(std.DeviceGUID, (ushort)DataProvider.QueryData.ServerFileChangedSyncInterrupted, ", " + (string.IsNullOrEmpty(e.mergeDataEntry.detail) ? e.mergeDataEntry.itemPath : e.mergeDataEntry.detail) + DataProvider.GetTranslatedStr(DataProvider.QueryData.A0000091_TempFile_Fail));
                        CurSyncTaskState = SyncTaskState.SyncComplete;
                        return;
                    }
                }
            }
            Console.WriteLine("Send M34 " + std.DeviceGUID);
            WorkSpaceViewModel.serverNetWork.SendM34Message(std.DeviceGUID);
        }
        /// <summary>
        /// A device asks for a delete. A remote deletion removes the local file if it is inside the
        /// item folder and present, with the watcher marking it as syncing meanwhile. Only an
        /// exception counts as failure, so a missing file still updates the metadata and sends M32.
        /// A failure sends SyncFileFailed and ends the run.
        /// </summary>
        public void RecieveRemoteDeleteFileRequestEventHandler(object sender, UpdateMergeEntryEventArgs e)
        {
            if (this.CurSyncTaskState != SyncTaskState.SyncEachItem)
            {
                this.CurSyncTaskState = SyncTaskState.SyncEachItem;
            }
            bool DeleteSucceed = true;
            if (e.mergeDataEntry.deviceShortID != LocalSyncMetaData._deviceShortID)
            {
                if (e.mergeDataEntry.FileChangedFlage == System.IO.WatcherChangeTypes.Deleted)
                {
                    try
                    {
                        //First delete the file/Folder then update MetaData.
                        string localFolder = getLocalPathByTaskItem(e.syncTaskItem);
                        if (IsInsideFolder(localFolder, localFolder + "\\" + e.mergeDataEntry.itemPath) &&
                            File.Exists(localFolder + "\\" + e.mergeDataEntry.itemPath))
                        {
                            DataBase TaskItemDB = LocalDataSourceCol.First(c => c.watchType == e.syncTaskItem);
                            if (TaskItemDB != null)
                            {
                                TaskItemDB.watcher.SetSyncingFile(System.IO.Path.Combine(getLocalPathByTaskItem(e.syncTaskItem), e.mergeDataEntry.itemPath));
                            }
                            Console.WriteLine(getLocalPathByTaskItem(e.syncTaskItem) + e.mergeDataEntry.itemPath);
                            System.IO.File.Delete(getLocalPathByTaskItem(e.syncTaskItem) + "\\" + e.mergeDataEntry.itemPath);
                            if (TaskItemDB != null)
                            {
                                TaskItemDB.watcher.ClearSyncingFile();
                            }
                        }
                    }
                    catch
                    {
                        DeleteSucceed = false;
                    }
                }
            }
            SyncTaskDeviceServer std = sender as SyncTaskDeviceServer;
            if (DeleteSucceed)
            {
                DataBase db = LocalDataSourceCol.First(c => c.watchType == e.syncTaskItem);
                db.UpdateMetadata(e.mergeDataEntry);
                Console.WriteLine("Send M32 " + std.DeviceGUID);
                WorkSpaceViewModel.serverNetWork.SendM32Message(std.DeviceGUID);
            }
            else
            {
                WorkSpaceViewModel.serverNetWork.SendErrorMessage(std.DeviceGUID, (ushort)DataProvider.QueryData.SyncFileFailed, string.Empty);
                 CurSyncTaskState = SyncTaskState.SyncComplete;
            }     
        }
        /// <summary>
        /// Final step for an entry that a device sent. A remote deletion skips the metadata update
        /// here, since the delete handler has already made it. A remote create or change drops the
        /// backup and clears the watcher mark.
        /// </summary>
        public void RecieveUpdateMergeEntryEventHandler(object sender, UpdateMergeEntryEventArgs e)
        {
            if (this.CurSyncTaskState != SyncTaskState.SyncEachItem)
            {
                this.CurSyncTaskState = SyncTaskState.SyncEachItem;
            }
            bool NeedUpdateMerge = true;
            if (e.mergeDataEntry.deviceShortID != LocalSyncMetaData._deviceShortID)
            {
                if (e.mergeDataEntry.FileChangedFlage == System.IO.WatcherChangeTypes.Deleted)
                {
                    NeedUpdateMerge = false;
                }
                else if (e.mergeDataEntry.FileChangedFlage == System.IO.WatcherChangeTypes.Created ||
                    e.mergeDataEntry.FileChangedFlage == System.IO.WatcherChangeTypes.Changed)
                {
                    RemoveTempFile();
                   
                    DataBase TaskItemDB = LocalDataSourceCol.First(c => c.watchType == e.syncTaskItem);
                    if (TaskItemDB != null)
                    {
                        TaskItemDB.watcher.ClearSyncingFile();
                    }
               }
            }
            if (NeedUpdateMerge)
            {
                DataBase db = LocalDataSourceCol.First(c => c.watchType == e.syncTaskItem);
                db.UpdateMetadata(e.mergeDataEntry);
            }
            // M21 goes back to the device, and progress is entries received over entries expected,
            // for example 5 of 20 gives 25. When the two counts match, the item's group sync times
            // are stamped.
            SyncTaskDeviceServer std = sender as SyncTaskDeviceServer;
            Console.WriteLine("Send M21 " + std.DeviceGUID);
            WorkSpaceViewModel.serverNetWork.SendM21Message(std.DeviceGUID);
            this.InitFolder = MultiLanguage.DataProvider.GetTranslatedStr(SyncTaskDevice.GetQueryData(e.syncTaskItem));
            this.InitProgress = Convert.ToInt32((double)std.SourceFinalSyncUpdateDict[e.syncTaskItem].Count / (double)std.curDestFinalSyncUpdateCount * 100);

            if (std.SourceFinalSyncUpdateDict[e.syncTaskItem].Count == std.curDestFinalSyncUpdateCount)
            {
                UpdateGroupSyncTime(e.syncTaskItem);
            }
        }


        /// <summary>
        /// Linear search by GUID that returns null when no device matches.
        /// </summary>
        public SyncTaskDeviceServer getSyncTaskDeviceByGUID(Guid guid)
        {
            foreach (SyncTaskDeviceServer std in syncDeviceCol)
            {
                if (std.DeviceGUID.Equals(guid))
                    return std;
            }

            return null;
        }
        /// <summary>
        /// Tears down a run. Busy contact and calendar workers are asked to cancel. For each
        /// device, one worker subscription for this role is removed, the device ends its own run,
        /// and its receive handlers and collection hook are removed. A new delegate with the same
        /// target and method equals the one that was added, which is why -= works here.
        /// </summary>
        public void SyncEndExecute()
        {
            Console.WriteLine("SyncTaskViewModel SyncEndExecute");
            // Each worker is cancelled when its source, contact or calendar, exists.
            if (LocalSyncMetaData.ContactDataSource != null)
            {
                if (LocalSyncMetaData.ContactDataSource.localUpdateDataCollWorker.IsBusy)
                {
                    LocalSyncMetaData.ContactDataSource.localUpdateDataCollWorker.CancelAsync();
                }
            }

            if (LocalSyncMetaData.CalendarDataSource != null)
            {
                if (LocalSyncMetaData.CalendarDataSource.localUpdateDataCollWorker.IsBusy)
                {
                    LocalSyncMetaData.CalendarDataSource.localUpdateDataCollWorker.CancelAsync();
                }
            }

            foreach (SyncTaskDeviceServer std in syncDeviceCol)
            {
                if (LocalSyncMetaData.ContactDataSource != null)
                {
                    if (isSource)
                        LocalSyncMetaData.ContactDataSource.localUpdateDataCollWorker.RunWorkerCompleted -= new System.ComponentModel.RunWorkerCompletedEventHandler(std.SourceOutLookDataCollCompleted);
                    else
                        LocalSyncMetaData.ContactDataSource.localUpdateDataCollWorker.RunWorkerCompleted -= new System.ComponentModel.RunWorkerCompletedEventHandler(std.DestinationOutLookDataCollCompleted);
                }

                if (LocalSyncMetaData.CalendarDataSource != null)
                {
                    if (isSource)
                        LocalSyncMetaData.CalendarDataSource.localUpdateDataCollWorker.RunWorkerCompleted -= new System.ComponentModel.RunWorkerCompletedEventHandler(std.SourceOutLookDataCollCompleted);
                    else
                        LocalSyncMetaData.CalendarDataSource.localUpdateDataCollWorker.RunWorkerCompleted -= new System.ComponentModel.RunWorkerCompletedEventHandler(std.DestinationOutLookDataCollCompleted);
                }

                std.SyncEndExecute();
                std.removeRecieveEventHandler(isSource);
                std.CollectDestinationDataCompleteEvent -= this.CollectDestinationDataCompleteEventHandler;
            }


        }

        #region SyncCancel
        /// <summary>
        /// Created on first read and reused after that.
        /// </summary>
        public ICommand SyncCancelCMD
        {
            get
            {
                if (_syncCancelCMD == null)
                {
                    _syncCancelCMD = new RelayCommand((param) => this.SyncCancelCMDExecute());
                }
                return _syncCancelCMD;
            }
        }

        private ICommand _syncCancelCMD;

        /// <summary>
        /// Every device is told that the server cancelled, using a copy of the GUIDs, and the state
        /// goes to SyncComplete.
        /// </summary>
        private void SyncCancelCMDExecute()
        {
            List<Guid> stdDevices = (from s in syncDeviceCol select s.DeviceGUID).ToList();
            foreach (Guid deviceGuid in stdDevices)
            {
                WorkSpaceViewModel.serverNetWork.SendErrorMessage(deviceGuid, (ushort)DataProvider.QueryData.SyncCancleByServer, string.Empty);
            }
            CurSyncTaskState = SyncTaskState.SyncComplete;
        }
        #endregion

        /// <summary>
        /// Given to each device as syncCompleteDeleget. It restarts every watcher without the
        /// interrupt hook, writes each source's data to the Debug folder as SendSyncEachItem does,
        /// and ends the state.
        /// </summary>
        private void syncCompleteEventHandler()
        {
            Console.WriteLine(" std Finish Sync");

            string debugPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments);
            debugPath = System.IO.Path.Combine(debugPath, "PELRAVEL//DataSync//Debug");
            if (!System.IO.Directory.Exists(debugPath))
            {
                System.IO.Directory.CreateDirectory(debugPath);
            }
            Console.WriteLine(" std Open Watcher");
            foreach (DataBase db in LocalDataSourceCol)
            {
                db.watcher.OnSyncInterrupt -= new SyncMetaData.Watcher.dlg_OnSyncInterrupt(this.watcher_OnSyncInterrupt);
                db.BeginWatcher();
                db.data.PrintData(System.IO.Path.Combine(debugPath, db.watchType.ToString() + ".txt"));
            }


            this.CurSyncTaskState = SyncTaskState.SyncComplete;

        }
        /// <summary>
        /// Given to each device as isDeleteNotify, and reports the group's NotifyOnDelete setting.
        /// </summary>
        private bool isDeleteNotifyEventHandler()
        {
            return SyGroup.NotifyOnDelete;
        }

        /// <summary>
        /// The deletion step, between MakeSyncTable and SyncEachItem: each device with a delete
        /// table gets it (M13, M14, M20), and SyncEachItem starts once every one of them has
        /// answered M15.
        /// </summary>
        public void SendDestDeleteTables()
        {
            // The delete table is shown only when delete notices are on and local deletions exist.
            // Devices with no delete table take no part. When no device has one, the state goes
            // straight to SyncEachItem, which on the source starts the per-item run.
            IsShowDeleteTable = isDeleteNotifyEventHandler() && LocalDeleteTableCol.Count > 0;
            List<SyncTaskDeviceServer> stdCol = syncDeviceCol.Where(c => c.DestDeleteTableCol.Count > 0).ToList();
            if (stdCol.Count == 0)
            {
                CurSyncTaskState = SyncTaskState.SyncEachItem;
                return;
            }
            PreDestSyncDataDevices.Clear();
            foreach (SyncTaskDeviceServer std in stdCol)
            {
                PreDestSyncDataDevices.Add(std.DeviceGUID);
            }
            foreach (SyncTaskDeviceServer std in stdCol)
            {
                std.SendDestDeleteTableCount();
            }
        }

        /// <summary>
        /// A device's M15 ends its part of the deletion step.
        /// </summary>
        private void std_DestDeleteOkEvent(object sender, EventArgs e)
        {
            // Removing a GUID that is not in the set does nothing. The state change happens
            // outside the lock, from the answer that empties the set.
            SyncTaskDeviceServer std = sender as SyncTaskDeviceServer;
            lock (thisLock)
            {
                PreDestSyncDataDevices.Remove(std.DeviceGUID);
                if (PreDestSyncDataDevices.Count != 0)
                    return;
            }
            CurSyncTaskState = SyncTaskState.SyncEachItem;
        }
        /// <summary>
        /// Given to each device as getLocalUpdateTable, it returns the update items of the source
        /// whose watchType is item, for knowledge k. If that source reports isError, the devices
        /// and the main page are told and the search goes on. With no usable source it returns an
        /// empty collection.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<MergeDataEntry> GetLocalUpdateTable(SyncTaskItem item, Knowledge k)
        {
            foreach (DataBase row in LocalDataSourceCol)
            {
                Console.WriteLine("GetLocalUpdateTable Thread ID : " + Thread.CurrentThread.ManagedThreadId);
                if (row.watchType == item)
                {
                    var mirrorDataCol = row.GetUpdateItems(k);
                    if (!row.isError)
                    {
                        return mirrorDataCol;
                    }
                    else
                    {
                        foreach (SyncTaskDeviceServer d in this.syncDeviceCol)
                        {
                            WorkSpaceViewModel.serverNetWork.SendErrorMessage(d.DeviceGUID, row.errorID, String.Empty);
                        }
                        ErrorMsg = row.errorMessage;
                        ErrorMsgPair = ErrorMsg;
                        mainPageVM.IsClientConfFail = true;
                    }
                }
            }

            return new System.Collections.ObjectModel.ObservableCollection<MergeDataEntry>();
        }
    }
}
