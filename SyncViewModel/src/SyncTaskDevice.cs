/*
 * Runs one partner's side of a numbered-message sync with a peer. Outgoing messages leave through
 * the virtual sendMx methods, and the Recieve and Receive methods are the entry points for the
 * peer's messages. The collect phase works through PreSendKnowledgeCol one item at a time: an M1
 * leads to an exchange of knowledge (M2), a table size (M3), an M4 reply and M5 entries, and
 * finishing an item removes it from the pool and triggers the next M1 until the pool is empty.
 * Per-run state is kept in keyed dictionaries, in curPreSyncTaskItem and curSyncEachItem, and in
 * handshake flags guarded by lockObj, so that a background collection can finish before or after
 * the peer's reply. SyncEndExecute clears that state between runs, because several handlers Add
 * keys and would throw on keys left from the previous run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyncModel;
using SyncMetaData;
using System.Collections.ObjectModel;
using System.ComponentModel;
using SyncLauncherLibrary;
using System.Threading;
using SyncMetaData.Metadata;
using MultiLanguage;
using QueryData = MultiLanguage.DataProvider.QueryData;
namespace SyncViewModel
{
    /// <summary>
    /// View model for one sync partner. It runs both halves of the message exchange: the source
    /// side (sends M1, receives M2, M3 and M5) and the destination side (receives M1, sends M2, M3
    /// and M5), then the delete (M13, M14, M20, answered by M15), update (M6 to M12) and finish
    /// (M19) phases. The sendMx methods do nothing here and are meant to be overridden by a
    /// transport subclass.
    /// </summary>
    public class SyncTaskDevice : ViewModelBase
    {

        /// <summary>
        /// Partner record passed to the constructor. DeviceGUID reads through to it, and both
        /// sync-complete paths stamp its LastSyncTime.
        /// </summary>
        private SyncDevice syncDevice;

        #region
        public Guid DeviceGUID { get { return syncDevice.DeviceGUID; } }
        #endregion

        #region 后台线程部分
        /// <summary>
        /// Runs SendMergeData on a worker thread so that M5 entries stream out without blocking the
        /// caller. SyncEndExecute requests cancellation when it is busy.
        /// </summary>
        private BackgroundWorker mergeDataSendWorker;
        private BackgroundWorker localUpdateDataCollWorker;
        /// <summary>
        /// Inside this class only SyncEndExecute touches this flag, and it resets it to false.
        /// </summary>
        public bool FinishSyncInit = false;
        #endregion

        /**
         *   设置默认同步的数据内容
         * 
         **/
        public SyncTaskDevice(SyncDevice sd)
        {
            syncDevice = sd;

            mergeDataSendWorker = new BackgroundWorker();
            mergeDataSendWorker.DoWork += new DoWorkEventHandler(SendMergeData);
            mergeDataSendWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SendMergeDataCompleted);
            // Cancellation must be enabled, or the CancelAsync call in SyncEndExecute would throw
            // InvalidOperationException. SendMergeData checks CancellationPending after each M5.
            mergeDataSendWorker.WorkerSupportsCancellation = true;

            localUpdateDataCollWorker = new BackgroundWorker();
            localUpdateDataCollWorker.WorkerSupportsCancellation = true;
        }

        public bool IsContactSync { get; set; }
        public bool IsCalendarSync { get; set; }
        public bool IsMyFavoriteSync { get; set; }

        public bool IsMusicSync { get; set; }
        public bool IsPhotoSync { get; set; }
        public bool IsVideoSync { get; set; }
        public bool IsSyncFolderSync { get; set; }

        /// <summary>
        /// True when at least one item type is enabled. makeSyncTaskPool returns early when this is
        /// false.
        /// </summary>
        public bool HasSyncItem { get { return IsContactSync || IsCalendarSync || IsMyFavoriteSync || IsMusicSync || IsPhotoSync || IsVideoSync || IsSyncFolderSync; } }

        #region 同步任务池
        /// <summary>
        /// Item whose collect exchange is in flight. Both sides use it to key DestinationMergeCol,
        /// and None means no item is current.
        /// </summary>
        private SyncTaskItem curPreSyncTaskItem = SyncTaskItem.None;
        /// <summary>
        /// Item in the update phase. It is set when M6 is sent or received, and the M7 to M11
        /// handlers find their list through it.
        /// </summary>
        private SyncTaskItem curSyncEachItem = SyncTaskItem.None;
        private Dictionary<SyncTaskItem, Knowledge> _preSendKnowledgeCol;
        /// <summary>
        /// Pending items with this side's own knowledge. On the source it is the queue of items
        /// that still need an M1. On the destination it decides which M1 requests are answered and
        /// supplies the knowledge sent back in M2. An item leaves it when its collect exchange
        /// ends.
        /// </summary>
        public Dictionary<SyncTaskItem, Knowledge> PreSendKnowledgeCol
        {
            get
            {
                if (_preSendKnowledgeCol == null)
                {
                    _preSendKnowledgeCol = new Dictionary<SyncTaskItem, Knowledge>();
                }
                return _preSendKnowledgeCol;
            }
        }
        private Dictionary<SyncTaskItem, Knowledge> _destinationKnowledgeCol;
        /// <summary>
        /// Knowledge received from the peer, by item. Once an item has an entry, a repeated M1 or
        /// M2 for it is ignored in this run.
        /// </summary>
        public Dictionary<SyncTaskItem, Knowledge> DestinationKnowledgeCol
        {
            get
            {
                if (_destinationKnowledgeCol == null)
                {
                    _destinationKnowledgeCol = new Dictionary<SyncTaskItem, Knowledge>();
                }
                return _destinationKnowledgeCol;
            }
        }

        private Dictionary<SyncTaskItem, ObservableCollection<MergeDataEntry>> _destinationMergeCol;
        /**
         *  源端 <MergeEntryCol>
         * 
         */
        public Dictionary<SyncTaskItem, ObservableCollection<MergeDataEntry>> DestinationMergeCol
        {
            get
            {
                if (_destinationMergeCol == null)
                {
                    _destinationMergeCol = new Dictionary<SyncTaskItem, ObservableCollection<MergeDataEntry>>();
                }
                return _destinationMergeCol;
            }
        }

        private Dictionary<SyncTaskItem, ObservableCollection<MergeDataEntry>> _localMergeCol;
        /**
         *  目标端 本地 <MergeEntryCol>
         * 
         */
        public Dictionary<SyncTaskItem, ObservableCollection<MergeDataEntry>> LocalMergeCol
        {
            get
            {
                if (_localMergeCol == null)
                {
                    _localMergeCol = new Dictionary<SyncTaskItem, ObservableCollection<MergeDataEntry>>();
                }
                return _localMergeCol;
            }
        }

        public SyncTaskCollectDataState CurSyncTaskCollectDataState;
        /// <summary>
        /// Entry count announced by M3. RecieveDestinationMergeDataEntry stores entries up to this
        /// count and treats reaching it as the end of the item.
        /// </summary>
        private uint curDestinationMergeDataCount = 0;
        /// <summary>
        /// Guards isM2Complete, isRecieveM3 and isSendM3, which are touched both by message
        /// handlers and by background-worker completion handlers running on other threads.
        /// </summary>
        public object lockObj = new object();
        /// <summary>
        /// While this is false on the source, an arriving M3 is not answered at once but marked
        /// through isRecieveM3. Starts true, and M2 receipt sets it true again.
        /// </summary>
        public bool isM2Complete = true;
        public delegate ObservableCollection<MergeDataEntry> GetLocalUpdateTable(SyncTaskItem item, Knowledge k);
        /// <summary>
        /// Owner-supplied computation of an item's merge table against the peer's knowledge. The
        /// source's M2 handler calls it without a null check, so it must be set before M2 arrives.
        /// </summary>
        public GetLocalUpdateTable getLocalUpdateTable;
        private ManualResetEvent mergeDataSent = new ManualResetEvent(true);
        /// <summary>
        /// Source flag: M3 arrived while M2 processing was not complete, so
        /// SourceOutLookDataCollCompleted must send the M4.
        /// </summary>
        public bool isRecieveM3 = false;
        /// <summary>
        /// Destination flag: when true, M3 is sent directly after M2. When false,
        /// DestinationOutLookDataCollCompleted sends it.
        /// </summary>
        public bool isSendM3 = true;

        /**
         *  收集目标端数据完成
         * 
         */
        public event EventHandler CollectDestinationDataCompleteEvent;

        #region 目标端
        /**
         * 目标端 接收 元数据 <Knowledge>
         *  必须对应当前传输的类型
         **/
        public virtual void makeRecieveEventHandler(bool isSource)
        {

        }

        public virtual void removeRecieveEventHandler(bool isSource)
        {

        }

        private ObservableCollection<DeleteTable> _destDeleteTableCol;
        public ObservableCollection<DeleteTable> DestDeleteTableCol
        {
            get
            {
                if (_destDeleteTableCol == null)
                {
                    _destDeleteTableCol = new ObservableCollection<DeleteTable>();
                }
                return _destDeleteTableCol;
            }
        }

        private Dictionary<SyncTaskItem, ObservableCollection<MergeDataEntry>> _destFinalSyncUpdateDict;
        /// <summary>
        /// Per-item lists of M7 entries received in the update phase. The M8 to M11 handlers act on
        /// the last entry of the current item's list. The list is cleared when the destination's
        /// pending pool empties, and in SyncEndExecute.
        /// </summary>
        public Dictionary<SyncTaskItem, ObservableCollection<MergeDataEntry>> SourceFinalSyncUpdateDict
        {
            get
            {
                if (_destFinalSyncUpdateDict == null)
                {
                    _destFinalSyncUpdateDict = new Dictionary<SyncTaskItem, ObservableCollection<MergeDataEntry>>();
                }
                return _destFinalSyncUpdateDict;
            }
        }
        #endregion


        SyncTaskState _curSyncTaskState;
        public SyncTaskState curSyncTaskState
        {
            get
            {
                return _curSyncTaskState;
            }
            set
            {
                _curSyncTaskState = value;
                // Each state change is also written to the console.
                Console.WriteLine("curSyncTaskState : " + curSyncTaskState);
            }
        }

        #region 回调函数

        public event EventHandler DestUpdateTableStateOKEvent;
        public event EventHandler DestUpdateTableItemCompleteEvent;
        public delegate void TextUp(String str);
        /// <summary>
        /// Optional callback for progress text. Every caller checks it for null before use.
        /// </summary>
        public TextUp textUp;
        #endregion

        /**
         * 目标端
         **/
        public static QueryData GetQueryData(SyncTaskItem taskItem)
        {
            // Any value not listed, including Contact and None, maps to QueryData.Contact.
            switch (taskItem)
            {
                case SyncTaskItem.Music: return QueryData.Music;
                case SyncTaskItem.Document: return QueryData.Document;
                case SyncTaskItem.Picture: return QueryData.Picture;
                case SyncTaskItem.Video: return QueryData.Video;
                case SyncTaskItem.Calendar: return QueryData.Calendar;
                case SyncTaskItem.MyFavorite: return QueryData.MyFavorites;
                default: return QueryData.Contact;
            }
        }

        /**
         *  目标端 做同步数据池
         **/
        public void makeSyncTaskPool(Dictionary<SyncTaskItem, Knowledge> LocalKnowledgeCol)
        {
            // With no item enabled, it returns before the Clear call, so any earlier pool contents
            // stay as they are.
            if (!HasSyncItem)
                return;

            PreSendKnowledgeCol.Clear();
            if (IsContactSync)
            {
                // The indexer throws KeyNotFoundException if LocalKnowledgeCol has no entry for an
                // enabled item. The Document entry below is controlled by IsSyncFolderSync.
                PreSendKnowledgeCol.Add(SyncTaskItem.Contact, LocalKnowledgeCol[SyncTaskItem.Contact]);
            }
            if (IsCalendarSync)
            {
                PreSendKnowledgeCol.Add(SyncTaskItem.Calendar, LocalKnowledgeCol[SyncTaskItem.Calendar]);
            }
            if (IsMyFavoriteSync)
            {
                PreSendKnowledgeCol.Add(SyncTaskItem.MyFavorite, LocalKnowledgeCol[SyncTaskItem.MyFavorite]);
            }
            if (IsSyncFolderSync)
            {
                PreSendKnowledgeCol.Add(SyncTaskItem.Document, LocalKnowledgeCol[SyncTaskItem.Document]);
            }
            if (IsPhotoSync)
            {
                PreSendKnowledgeCol.Add(SyncTaskItem.Picture, LocalKnowledgeCol[SyncTaskItem.Picture]);
            }
            if (IsVideoSync)
            {
                PreSendKnowledgeCol.Add(SyncTaskItem.Video, LocalKnowledgeCol[SyncTaskItem.Video]);
            }
            if (IsMusicSync)
            {
                PreSendKnowledgeCol.Add(SyncTaskItem.Music, LocalKnowledgeCol[SyncTaskItem.Music]);
            }
        }

        /// <summary>
        /// Maps an item to its enable flag, with Document tied to IsSyncFolderSync and None or any
        /// other value giving false. Both M6 paths use it to skip disabled items.
        /// </summary>
        public bool isSyncTaskItemNeedSync(SyncTaskItem sti)
        {
            switch (sti)
            {
                case SyncTaskItem.Contact: return IsContactSync;
                case SyncTaskItem.Calendar: return IsCalendarSync;
                case SyncTaskItem.MyFavorite: return IsMyFavoriteSync;
                case SyncTaskItem.Music: return IsMusicSync;
                case SyncTaskItem.Picture: return IsPhotoSync;
                case SyncTaskItem.Video: return IsVideoSync;
                case SyncTaskItem.Document: return IsSyncFolderSync;
                default: return false;
            }
        }

        /**
         * 同步结束执行的逻辑
         **/
        public void SyncEndExecute()
        {
            // Resets per-run state so the next sync starts from empty collections. Without this
            // step, the Add calls in the M3, M2 and M6 handlers would throw on keys left from the
            // last run.
            FinishSyncInit = false;
            // A fresh signalled event lets the first M1 of the next run pass the wait in
            // RecieveSourceKnowledge.
            mergeDataSent = new ManualResetEvent(true);
            if (mergeDataSendWorker.IsBusy)
            {
                // CancelAsync only requests a stop. SendMergeData stops after the M5 in progress,
                // and SendMergeDataCompleted then returns early without touching the pool.
                mergeDataSendWorker.CancelAsync();
            }

            if (localUpdateDataCollWorker.IsBusy)
            {
                localUpdateDataCollWorker.CancelAsync();
            }
            DestDeleteTableCol.Clear();
            PreSendKnowledgeCol.Clear();
            DestinationKnowledgeCol.Clear();
            DestinationMergeCol.Clear();
            LocalMergeCol.Clear();

            SourceFinalSyncUpdateDict.Clear();
            // Only these two events are detached here. Subscribers of the other events stay
            // attached across runs.
            ServerUpdateTableItemCompleteEvent = null;
            DestUpdateTableStateOKEvent = null;
        }

        /**
         *  目标端发送 待同步的源端 元数据 knowledge
         *  同时切换目标端当前的工作状态
         **/
        public void SendCurCollectKnowledge()
        {
            // Called once to start the collect phase and again after each item finishes. Each call
            // sends M1 for one pending item. When the pool is empty, it closes the phase and
            // raises CollectDestinationDataCompleteEvent.
            if (PreSendKnowledgeCol.Count > 0)
            {
                curSyncTaskState = SyncTaskState.CollectDestinationData;
                CurSyncTaskCollectDataState = SyncTaskCollectDataState.Collect;
                // Takes one pending entry from the pool. That item stays current until one of the
                // completion paths removes it and calls this method again.
                KeyValuePair<SyncTaskItem, Knowledge> pk = PreSendKnowledgeCol.First();
                curPreSyncTaskItem = pk.Key;

                //UI上文字
                if (null != textUp)
                {
                    textUp(DataProvider.GetTranslatedStr(GetQueryData(curPreSyncTaskItem)));
                }

                sendM1(curPreSyncTaskItem, pk.Value);
                // Set again after sendM1 returns, so the state is CollectDestinationData when this
                // method exits even if sendM1 changed it.
                curSyncTaskState = SyncTaskState.CollectDestinationData;
            }
            else
            {
                // Empty pool: the collect phase is over, no item is current, and the next state is
                // table building.
                CurSyncTaskCollectDataState = SyncTaskCollectDataState.Complete;
                curPreSyncTaskItem = SyncTaskItem.None;
                curSyncTaskState = SyncTaskState.MakeSyncTable;
                if (CollectDestinationDataCompleteEvent != null)
                {
                    CollectDestinationDataCompleteEvent(this, new EventArgs());
                }
            }
        }


        /**
         * 触发联系人的保存功能
         */
        public event EventHandler ContactSaveEventHandler;

        /**
         * 触发日程的保存功能
         */
        public event EventHandler CalendarSaveEventHandler;

        public event EventHandler OutLookErrorEventHandler;


        /***********************************************源端*******************************************************/
        /**
         *  源端接受 目标端的元数据
         **/
        public void RecieveDestinationKnowledge(SyncTaskItem item, Knowledge k)
        {
            // M2 handler on the source. Resetting both flags under the lock means M2 is handled
            // and no M3 is pending yet, so an M3 that arrives afterwards is answered at once.
            lock (lockObj)
            {
                isM2Complete = true;
                isRecieveM3 = false;
            }
            Console.WriteLine("RecieveM2 Thread ID : " + Thread.CurrentThread.ManagedThreadId);

            // Accepts M2 only for the item whose M1 is outstanding, and only once per run. A
            // second M2 for the same item changes nothing.
            if (curPreSyncTaskItem == item && !DestinationKnowledgeCol.Keys.Contains(item))
            {
                DestinationKnowledgeCol.Add(item, k);
                var syncTable = getLocalUpdateTable(item, k);
                Console.WriteLine(item + " Complete " + syncTable.Count);
                LocalMergeCol.Add(item, syncTable);

                Console.WriteLine("Current Data Item : " + item + " ContactSaveEventHandler " + (ContactSaveEventHandler != null) + " CalendarSaveEventHandler " + (CalendarSaveEventHandler != null));
                if (ContactSaveEventHandler != null && item == SyncTaskItem.Contact)
                {
                    Console.WriteLine("Execute ContactSaveEventHandler ");
                    // The sender is an object array holding this instance and the item, so
                    // handlers must unpack it rather than cast the sender to this type.
                    ContactSaveEventHandler(new object[] { this, item }, new EventArgs());
                    Console.WriteLine("Finish ContactSaveEventHandler ");
                }
                if (CalendarSaveEventHandler != null && item == SyncTaskItem.Calendar)
                {
                    Console.WriteLine("Execute CalendarSaveEventHandler ");
                    CalendarSaveEventHandler(new object[] { this, item }, new EventArgs());
                    Console.WriteLine("Finish CalendarSaveEventHandler ");
                }
            }
        }

        /// <summary>
        /// Completion handler for a background data collection on the source. If M3 arrived while
        /// isM2Complete was false, the M4 held back is sent here, and an item whose M3 announced
        /// zero entries is finished at once. Otherwise it sets isM2Complete so that a later M3 is
        /// answered directly.
        /// </summary>
        public void SourceOutLookDataCollCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                if (OutLookErrorEventHandler != null)
                {
                    // On cancellation, the current item is the sender of OutLookErrorEventHandler,
                    // and the handshake flags are left unchanged.
                    OutLookErrorEventHandler(curPreSyncTaskItem, new EventArgs());
                }
                Console.WriteLine("localUpdateDataCollCompleted Cancelled");
                return;
            }
            lock (lockObj)
            {
                Console.WriteLine("Completed Thread ID : " + Thread.CurrentThread.ManagedThreadId);

                if (isRecieveM3)
                {
                    SendSyncTaskDeviceStateOK();
                    if (curDestinationMergeDataCount == 0)
                    {
                        try
                        {
                            PreSendKnowledgeCol.Remove(curPreSyncTaskItem);
                        }
                        catch (Exception ex)
                        {

                        }
                        //收集整理数据完成，发送下个需要收集的元数据
                        SendCurCollectKnowledge();
                    }

                }
                else
                {
                    isM2Complete = true;
                }
            }


        }

        /**
          *  接收 目标端 将要发送的同步数据的 条目数 
          **/
        public void RecieveDestinationMergeTableCount(SyncTaskItem item, UInt32 count)
        {
            // M3 handler: ignored unless it names the item in flight. The empty list is created
            // before the lock so that M5 entries can be stored right after M4 goes out. A second
            // M3 for the same item makes Add throw ArgumentException.
            if (curPreSyncTaskItem == item)
            {
                curDestinationMergeDataCount = count;
                DestinationMergeCol.Add(curPreSyncTaskItem, new ObservableCollection<MergeDataEntry>());
                lock (lockObj)
                {
                    // If M2 handling is marked done, M4 is sent now. Otherwise isRecieveM3 hands
                    // the reply to SourceOutLookDataCollCompleted.
                    if (isM2Complete)
                    {
                        SendSyncTaskDeviceStateOK();
                        // An empty merge table means no M5 will follow. The item is dropped here
                        // and the next M1 is sent at once, because
                        // RecieveDestinationMergeDataEntry would never reach its own completion
                        // check.
                        if (count == 0)
                        {
                            try
                            {
                                PreSendKnowledgeCol.Remove(curPreSyncTaskItem);
                            }
                            catch (Exception ex)
                            {

                            }
                            //收集整理数据完成，发送下个需要收集的元数据
                            SendCurCollectKnowledge();
                        }
                    }
                    else
                    {
                        isRecieveM3 = true;
                    }
                }

            }
        }

        /// <summary>
        /// M4 is the readiness reply. It is also sent directly after accepting M6 and M13.
        /// </summary>
        public void SendSyncTaskDeviceStateOK()
        {
            sendM4();
        }

        /**
         * 接收 目标端 同步的数据
         **/
        public void RecieveDestinationMergeDataEntry(MergeDataEntry mde)
        {
            // Entries beyond the announced count are dropped. The list for curPreSyncTaskItem must
            // already exist from M3, or the indexer throws.
            if (curDestinationMergeDataCount > DestinationMergeCol[curPreSyncTaskItem].Count)
            {
                DestinationMergeCol[curPreSyncTaskItem].Add(mde);
                if (null != textUp)
                {
                    // The percentage uses integer division. With 4 announced entries the text
                    // shows 25%, 50%, 75% and then 100%.
                    textUp(DataProvider.GetTranslatedStr(GetQueryData(curPreSyncTaskItem)) + " " + (DestinationMergeCol[curPreSyncTaskItem].Count * 100 / curDestinationMergeDataCount) + "%");
                }

                //接收完成一定要发送下一个 M1协议，请求下一项数据
                if (curDestinationMergeDataCount == DestinationMergeCol[curPreSyncTaskItem].Count)
                {
                    try
                    {
                        PreSendKnowledgeCol.Remove(curPreSyncTaskItem);
                    }
                    catch (Exception ex)
                    {

                    }
                    //收集整理数据完成，发送下个需要收集的元数据
                    SendCurCollectKnowledge();
                }
            }
        }

        /***********************************************目标端*******************************************************/
        /**
         * 目标端接收 M1 开始同步请求
         **/
        public void RecieveSourceKnowledge(SyncTaskItem item, Knowledge k)
        {
            // Destination M1 handler. It answers only items this side also enabled, meaning they
            // are in its own pool, and only the first M1 per item in a run.
            if (PreSendKnowledgeCol.Keys.Contains(item)
                && !DestinationKnowledgeCol.Keys.Contains(item))
            {
                // Blocks this thread until the M5 sending of the previous item has finished.
                // SendDestinationMergeDataEntry resets the event and SendMergeDataCompleted sets
                // it again. The event starts signalled, so the first M1 passes straight through.
                // If the send is cancelled, the completion handler returns early and never sets
                // the event, so this wait lasts until SyncEndExecute swaps in a fresh event.
                mergeDataSent.WaitOne();
                curSyncTaskState = SyncTaskState.CollectDestinationData;
                CurSyncTaskCollectDataState = SyncTaskCollectDataState.Collect;
                curPreSyncTaskItem = item;

                // Recording the peer's knowledge before replying makes a repeated M1 for this item
                // fail the guard above.
                DestinationKnowledgeCol.Add(item, k);

                if (getLocalUpdateTable != null)
                {
                    var syncTable = getLocalUpdateTable(item, k);
                    Console.WriteLine(item + " Complete " + syncTable.Count);
                    // Without getLocalUpdateTable no table is stored, so
                    // SendDestinationMergeTableCount sends no M3 for this item.
                    DestinationMergeCol.Add(item, syncTable);
                }

                SendDestinationKnowledge(item);
                //加锁和线程间通信
                lock (lockObj)
                {
                    // With isSendM3 true, SendDestinationMergeTableCount below sends M3 straight
                    // after M2.
                    isSendM3 = true;
                }
                Console.WriteLine("Current Data Item : " + item + " ContactSaveEventHandler " + (ContactSaveEventHandler != null) + " CalendarSaveEventHandler " + (CalendarSaveEventHandler != null));
                if (ContactSaveEventHandler != null && item == SyncTaskItem.Contact)
                {
                    Console.WriteLine("Execute ContactSaveEventHandler ");
                    ContactSaveEventHandler(new object[] { this, item }, new EventArgs());
                    Console.WriteLine("Finish ContactSaveEventHandler ");
                }
                if (CalendarSaveEventHandler != null && item == SyncTaskItem.Calendar)
                {
                    Console.WriteLine("Execute CalendarSaveEventHandler ");
                    CalendarSaveEventHandler(new object[] { this, item }, new EventArgs());
                    Console.WriteLine("Finish CalendarSaveEventHandler ");
                }
                // Sends M3 last, after the save handlers above have returned.
                SendDestinationMergeTableCount(item);
            }
        }

        /// <summary>
        /// Completion handler for a background collection on the destination. It sends M3 only
        /// while isSendM3 is false and a table exists for the current item. e.Result must hold a
        /// SyncTaskItem, which selects the table whose count is sent.
        /// </summary>
        public void DestinationOutLookDataCollCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                if (OutLookErrorEventHandler != null)
                {
                    OutLookErrorEventHandler(curPreSyncTaskItem, new EventArgs());
                }
                Console.WriteLine("DestinationOutLookDataCollCompleted Cancelled");
                return;
            }
            lock (lockObj)
            {
                Console.WriteLine("Completed Thread ID : " + Thread.CurrentThread.ManagedThreadId);

                if (!isSendM3 && DestinationMergeCol.Keys.Contains(curPreSyncTaskItem))
                {
                    sendM3(curPreSyncTaskItem, (uint)DestinationMergeCol[(SyncTaskItem)e.Result].Count);
                }
            }

        }

        /**
         * 目标端，发送knowledge
         **/
        private void SendDestinationKnowledge(SyncTaskItem item)
        {

            // M2 carries this side's own knowledge for the item. Nothing is sent if the item is no
            // longer pending.
            if (PreSendKnowledgeCol.Keys.Contains(item))
            {
                sendM2(item, PreSendKnowledgeCol[item]);
            }

        }

        /**
         * 发送合并数据的条目数据 M3
         **/
        private void SendDestinationMergeTableCount(SyncTaskItem item)
        {
            lock (lockObj)
            {
                if (isSendM3 && DestinationMergeCol.Keys.Contains(item))
                {
                    sendM3(item, (uint)DestinationMergeCol[item].Count);
                }
            }

        }
        /**
         * 发送合并数据 M5
         **/
        public void SendDestinationMergeDataEntry()
        {
            // The event is reset before starting, so the next M1 waits in RecieveSourceKnowledge
            // until SendMergeDataCompleted sets it. RunWorkerAsync throws if an earlier send is
            // still running.
            mergeDataSent.Reset();
            mergeDataSendWorker.RunWorkerAsync();

        }
        #region 目标端发送数据 M5
        private void SendMergeDataCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                return;
            }

            //UI上文字
            if (null != textUp)
            {
                textUp(DataProvider.GetTranslatedStr(QueryData.Completed));
            }
            // Removing the item ends its collect exchange on the destination. When no items
            // remain, the update-phase lists are cleared so that RecieveSourceUpdateTableCount can
            // Add new ones.
            PreSendKnowledgeCol.Remove(curPreSyncTaskItem);
            if (PreSendKnowledgeCol.Count == 0)
            {
                SourceFinalSyncUpdateDict.Clear();
            }
            curPreSyncTaskItem = SyncTaskItem.None;
            // The event is set last, after curPreSyncTaskItem is reset to None, so an M1 waiting
            // on it sees the finished item state.
            mergeDataSent.Set();

        }
        private void SendMergeData(object sender, DoWorkEventArgs e)
        {
            int count = 0;
            // Loops over a ToList snapshot, so changes to the collection while sending cannot
            // break the enumeration. The percentage divides by the live count: with 3 entries it
            // shows 33%, 66% and then 100%.
            foreach (MergeDataEntry mde in DestinationMergeCol[curPreSyncTaskItem].ToList())
            {
                count++;
                if (null != textUp)
                {
                    try
                    {
                        textUp(DataProvider.GetTranslatedStr(GetQueryData(curPreSyncTaskItem)) + " " + count * 100 / DestinationMergeCol[curPreSyncTaskItem].Count + "%");
                    }
                    catch (Exception ex)
                    {

                    }
                }
                sendM5(mde);
                // Cancellation is checked only after each send, so the entry in progress is always
                // sent in full.
                if (mergeDataSendWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
            }
        }
        #endregion
        #endregion

        /**************************Delete*****************************/
        /**
         * 源段：发送删除表的条目数 M13
         **/
        public void SendDestDeleteTableCount()
        {
            // Announces the first pending delete table with M13, or sends M20 when none remain.
            // SendDestDeleteEntry calls this again after each table, so two tables produce M13,
            // their M14s, M13, their M14s, and then M20.
            if (DestDeleteTableCol.Count > 0)
            {
                curDeleteTable = DestDeleteTableCol.First();
                sendM13(curDeleteTable.syncTaskItem, (uint)curDeleteTable.DeleteMergeEntryCol.Count);
                curSyncTaskState = SyncTaskState.MakeSyncTable;
            }
            else if (DestDeleteTableCol.Count == 0)
            {
                sendM20();
            }
        }

        /**
          * 源端：发送删除数据 M14
          **/
        public void SendDestDeleteEntry()
        {
            // curDeleteTable must have been set by SendDestDeleteTableCount. All entries are sent
            // in a row, with no acknowledgement between them.
            foreach (var mde in curDeleteTable.DeleteMergeEntryCol)
            {
                sendM14(mde);
            }
            // The table is removed before the next call, so that call moves on to the next table
            // or ends with M20.
            DestDeleteTableCol.Remove(curDeleteTable);
            SendDestDeleteTableCount();
        }
        public event EventHandler DestDeleteOkEvent;

        /**
         * 收到 目标端 删除操作的完成
         **/
        public void RecieveDestDeleteOK(bool isOk)
        {
            // Source side of M15: stores the peer's answer and raises the same event that the
            // destination raises in SendSourceDeleteOK.
            IsDeleteOk = isOk;
            if (DestDeleteOkEvent != null)
            {
                DestDeleteOkEvent(this, new EventArgs());
            }
        }

        #region 目标端删除 M13
        /// <summary>
        /// The table being sent on the source, or the table being filled by M14 entries on the
        /// destination.
        /// </summary>
        private DeleteTable curDeleteTable;
        public bool IsDeleteOk = false;
        public delegate bool IsDeleteNotify();
        /// <summary>
        /// Asked on each M13 whether to accept the peer's deletions. Without it, every M13 is
        /// declined.
        /// </summary>
        public IsDeleteNotify isDeleteNotify;


        /**
         * 目标端：收到删除表的条目数 M13
         **/
        private uint deleteTableCount = 0;
        /// <summary>
        /// When accepted, the new table is added to DestDeleteTableCol and becomes the target of
        /// the following M14 entries, capped at count.
        /// </summary>
        public void RecieveSourceDeleteTableCount(SyncTaskItem sti, UInt32 count)
        {
            bool isNotifyOk = false; //通知用户，是否接受 源端的删除
            if (isDeleteNotify != null)
            {
                isNotifyOk = isDeleteNotify();

            }
            // If the user declines, or no notify delegate is set, no table is recorded and M15
            // answers at once instead of M4.
            if (isNotifyOk)
            {
                curDeleteTable = new DeleteTable(sti);
                deleteTableCount = count;
                DestDeleteTableCol.Add(curDeleteTable);
                sendM4(); //发送准备完成，开始收取条目
            }
            else
            {
                SendSourceDeleteOK(false);
            }
        }

        /**
         * 目标端: 准备接受删除数据 M14
         **/
        public void RecieveSourceDeleteEntry(MergeDataEntry mde)
        {
            // Entries past the M13 count, or entries arriving when no table was accepted, are
            // dropped.
            if (curDeleteTable != null && curDeleteTable.DeleteMergeEntryCol.Count < deleteTableCount)
            {
                curDeleteTable.DeleteMergeEntryCol.Add(mde);
            }
        }

        /**
         *  目标端: 删除完成
         **/
        public void RecieveSourceDeleteTableComplete()
        {
            // The end of the M14 stream is acknowledged with M15 true. The received entries stay
            // in DestDeleteTableCol.
            SendSourceDeleteOK(true);
        }

        /**
         * 目标端：发送删除双方完成
         **/
        public void SendSourceDeleteOK(bool isOk)
        {
            // Records the result, sends it as M15, and raises DestDeleteOkEvent locally, whether
            // the answer is acceptance or refusal.
            IsDeleteOk = isOk;
            sendM15(isOk);
            if (DestDeleteOkEvent != null)
            {
                DestDeleteOkEvent(this, new EventArgs());
            }
        }
        #endregion
        #region 目标端源段更新 M6
        /**
         * 目标端 发送要更新的表的条目，通知源端，收集数据并发送 M6
         **/
        public bool SendDestUpdateTableCount(SyncTaskItem sti, UInt32 count)
        {
            // Returns false and sends nothing for an item not enabled here. Otherwise sti becomes
            // the current update item, which SendDestUpdateTableItem checks.
            if (isSyncTaskItemNeedSync(sti))
            {
                curSyncTaskState = SyncTaskState.SyncEachItem;
                curSyncEachItem = sti;
                sendM6(sti, count);
                return true;
            }
            return false;
        }


        #endregion
        #region 目标端接收M7
        /// <summary>
        /// Raises DestUpdateTableStateOKEvent. SyncEndExecute detaches its subscribers at the end
        /// of a run.
        /// </summary>
        public void DestUpdateTableStateOK()
        {
            if (DestUpdateTableStateOKEvent != null)
            {
                DestUpdateTableStateOKEvent(this, new EventArgs());
            }
        }
        /**
         * 目标端 接收目标 M7，执行各种同步操作
         **/
        public bool SendDestUpdateTableItem(SyncTaskItem sti, MergeDataEntry mde)
        {
            // Rejects entries for any item other than the one announced by the last M6. The false
            // result lets the caller tell that nothing was sent.
            if (curSyncEachItem != sti)
            {
                return false;
            }
            sendM7(mde);
            return true;

        }

        /**
         15.   目标端接收M8（传送类模拟触发FTP，Device2Device不发此协议）
         **/
        public void SendUpdateItemFTPDownload()
        {
            sendM8();
        }

        /**
          16.   目标端接收 M9传送类模拟触发FTP（Device2Device不发此协议）
         **/
        public void SendUpdateItemFTPUpload()
        {
            sendM9();

        }

        /**
          17.   目标端接收 M10（删除磁盘类文件请求协议）         
         **/
        public void SendUpdateItemDelete()
        {
            sendM10();
        }

        /**
         * 目标端 单条数据更新完成 执行M11
         **/
        public void DestUpdateItemExecuteComplete()
        {
            // Completing a local update sends M12 and then notifies subscribers.
            SendDestUpdateTableItemComplete();
        }

        /**
         18.   目标端远程请求大文件删除请求（Device2Device不发此协议）                   
         **/
        public void RequestDeleteFile()
        {
            sendM31();
        }
        /**
         19.   目标端远程请求大文件传送请求（Device2Device不发此协议）                
         **/
        public void RequestUploadFile()
        {
            sendM33();
        }
        #endregion
        /**
         * 发送
         **/
        private void SendDestUpdateTableItemComplete()
        {
            // M12 goes out before the DestUpdateTableItemCompleteEvent subscribers run.
            sendM12();
            if (DestUpdateTableItemCompleteEvent != null)
            {
                DestUpdateTableItemCompleteEvent(this, new EventArgs());
            }
        }

        public event EventHandler recieveSourceUpdateTableCountEvent;

        public void SendSyncComplete()
        {
            // Stamps local clock time as the last sync before sending M19. RecieveSyncComplete
            // stamps the same field on the receiving side.
            syncDevice.LastSyncTime = DateTime.Now;
            sendM19();
        }

        /// <summary>
        /// Exposes the item set by the last accepted M6, sent or received.
        /// </summary>
        public SyncTaskItem GetCurSyncEachItem()
        {
            return curSyncEachItem;
        }

        /**************************源端*****************************/
        #region 源端更新表的信息，M6
        public uint curDestFinalSyncUpdateCount;

        /// <summary>
        /// M6 handler. A disabled item is ignored with no reply. For an enabled item, the event's
        /// sender is the item itself, and a new list is added, which throws if a list for that item
        /// is still present.
        /// </summary>
        public void RecieveSourceUpdateTableCount(SyncTaskItem sti, UInt32 count)
        {
            if (isSyncTaskItemNeedSync(sti))
            {
                curSyncTaskState = SyncTaskState.SyncEachItem;
                curSyncEachItem = sti;
                curDestFinalSyncUpdateCount = count;
                if (recieveSourceUpdateTableCountEvent != null)
                {
                    recieveSourceUpdateTableCountEvent(sti, new EventArgs());
                }
                SourceFinalSyncUpdateDict.Add(sti, new ObservableCollection<MergeDataEntry>());
                // M4 tells the peer this side is ready for the M7 entries.
                sendM4();
            }
        }



        public void RecieveSourceUpdateTableItem(MergeDataEntry mde)
        {
            // M7 entries past the announced count are dropped. The list must exist from M6, or the
            // indexer throws.
            if (SourceFinalSyncUpdateDict[curSyncEachItem].Count < curDestFinalSyncUpdateCount)
            {
                SourceFinalSyncUpdateDict[curSyncEachItem].Add(mde);
            }
        }
        /**
         * 源端接收M8
         **/
        public event EventHandler<UpdateMergeEntryEventArgs> remoteUploadFilePrepared;
        /**
         * 源端接收M9
         **/
        public event EventHandler<UpdateMergeEntryEventArgs> remoteUploadFileRequest;

        public void ReceiveUploadFilePrepared()
        {
            if (remoteUploadFilePrepared != null)
            {
                // Raised with null event args, so subscribers get no item or entry here.
                remoteUploadFilePrepared(this, null);
            }
        }
        /// <summary>
        /// Acts on the most recently received M7 entry of the current item. Last() throws
        /// InvalidOperationException if no entry has arrived.
        /// </summary>
        public void ReceiveRemoteUploadFileRequest()
        {
            var sti = curSyncEachItem;
            var mde = SourceFinalSyncUpdateDict[curSyncEachItem].Last();
            var ue = new UpdateMergeEntryEventArgs(sti, mde);
            if (remoteUploadFileRequest != null)
            {
                remoteUploadFileRequest(this, ue);
            }
        }

        /**
         * 源端接收目标端 M12  远程删除大文件
         **/
        public event EventHandler<UpdateMergeEntryEventArgs> remoteDeleteFileCompleted;
        /**
        * 源端接收目标端 M13  通知远程操作
        **/
        public event EventHandler<UpdateMergeEntryEventArgs> remoteDeleteFileRequest;

        public void ReceiveRemoteDeleteFileCompleted()
        {
            if (remoteDeleteFileCompleted != null)
            {
                remoteDeleteFileCompleted(this, null);
            }
        }
        /// <summary>
        /// Like the upload request above, this builds its arguments from the latest M7 entry of the
        /// current item.
        /// </summary>
        public void ReceiveRemoteDeleteFileRequest()
        {
            var sti = curSyncEachItem;
            var mde = SourceFinalSyncUpdateDict[curSyncEachItem].Last();
            var ue = new UpdateMergeEntryEventArgs(sti, mde);
            if (remoteDeleteFileRequest != null)
            {
                remoteDeleteFileRequest(this, ue);
            }
        }
        #endregion
        #region 源端接收M11

        /**
         * 源端接收M11更新完成，
         * 在Device2Device环境下，已经把M8,M9，传递给了目标端文件状态准备完成
         * 所以，可以使用“下次更新文件重试”机制
         **/
        public event EventHandler<UpdateMergeEntryEventArgs> updateMergeEntryEvent;

        /// <summary>
        /// Passes the current item and its latest M7 entry to updateMergeEntryEvent.
        /// </summary>
        public void RecieveSourceUpdateTableItemComplete()
        {
            var sti = curSyncEachItem;
            var mde = SourceFinalSyncUpdateDict[curSyncEachItem].Last();
            var ue = new UpdateMergeEntryEventArgs(sti, mde);
            if (updateMergeEntryEvent != null)
            {
                updateMergeEntryEvent(this, ue);
            }
        }
        #endregion
        #region 源端接受M15
        /// <summary>
        /// Stamps the local time as the last sync, then calls syncCompleteDeleget if one is set.
        /// </summary>
        public void RecieveSyncComplete()
        {
            syncDevice.LastSyncTime = DateTime.Now;
            if (syncCompleteDeleget != null)
            {
                syncCompleteDeleget();
            }
        }
        public delegate void SyncCompleteDeleget();
        public SyncCompleteDeleget syncCompleteDeleget;
        #endregion
        #region 源端根据指令执行相应操作
        /**
         * 源端执行数据更新时，执行的操作
         **/
        public event EventHandler<UpdateMergeEntryEventArgs> updateMergeEntryExecuteEvent;
        /// <summary>
        /// The sender passed to updateMergeEntryExecuteEvent tells subscribers the action: true
        /// here for download, false for upload, and null for delete. The entry is always the latest
        /// M7 of the current item.
        /// </summary>
        public void RecieveUpdateItemFTPDownload()
        {
            var sti = curSyncEachItem;
            var mde = SourceFinalSyncUpdateDict[curSyncEachItem].Last();
            var ue = new UpdateMergeEntryEventArgs(sti, mde);
            if (updateMergeEntryExecuteEvent != null)
            {
                updateMergeEntryExecuteEvent(true, ue);
            }
        }

        public void RecieveUpdateItemFTPUpload()
        {
            var sti = curSyncEachItem;
            var mde = SourceFinalSyncUpdateDict[curSyncEachItem].Last();
            var ue = new UpdateMergeEntryEventArgs(sti, mde);
            if (updateMergeEntryExecuteEvent != null)
            {
                updateMergeEntryExecuteEvent(false, ue);
            }
        }

        /// <summary>
        /// A null sender marks the delete case for updateMergeEntryExecuteEvent subscribers.
        /// </summary>
        public void RecieveUpdateItemDelete()
        {
            var sti = curSyncEachItem;
            var mde = SourceFinalSyncUpdateDict[curSyncEachItem].Last();
            var ue = new UpdateMergeEntryEventArgs(sti, mde);
            if (updateMergeEntryExecuteEvent != null)
            {
                updateMergeEntryExecuteEvent(null, ue);
            }
        }

        /**
         * 源端执行完本地数据更新，发送M11
         **/
        public void SourceUpdateItemExecuteComplete()
        {
            // M11 reports that the local update of the current entry is done.
            sendM11();
        }

        public event EventHandler ServerUpdateTableItemCompleteEvent;
        #endregion
        #region 源端接收M12
        /// <summary>
        /// Raises ServerUpdateTableItemCompleteEvent. SyncEndExecute detaches its subscribers, so
        /// handlers must subscribe again for each run.
        /// </summary>
        public void RecieveServerUpdateTableItemComplete()
        {
            if (ServerUpdateTableItemCompleteEvent != null)
            {
                ServerUpdateTableItemCompleteEvent(this, new EventArgs());
            }
        }

        #endregion
        #region 发送
        // M1发送数据
        public virtual void sendM1(SyncTaskItem item, Knowledge k)
        {

        }

        /**
         *  发送 探知信息  M2
         * 
         **/
        public virtual void sendM2(SyncTaskItem item, Knowledge k)
        {

        }

        /**
         *  发送 本地探知信息与目标端探知信息合并后，对应的数据表的行数  M3
         * 
         **/
        public virtual void sendM3(SyncTaskItem item, UInt32 count)
        {

        }

        /**
         *  目标端 发送 需要同步的数据表，准备完成的M4
         * 
         **/
        public virtual void sendM4()
        {

        }

        /**
        *  发送 同步的一条数据  M5
        **/
        public virtual void sendM5(MergeDataEntry mde)
        {

        }

        /**
         *  发送 单张表更新 行数目的 M6
         * 
         **/
        public virtual void sendM6(SyncTaskItem item, UInt32 count)
        {

        }

        /**
            *  发送 单张表更新 T-SQL、条目更新 M7
            * 
            **/
        public virtual void sendM7(MergeDataEntry mde)
        {

        }

        /**
           *   发送 FTP下载操作指令 M8 （源端使用）
           * 
           **/
        public virtual void sendM8()
        {

        }
        /**
            *  发送 FTP上传操作 指令M9 （源端使用）
            * 
            **/
        public virtual void sendM9()
        {

        }
        /**
         *  发送 文件传送删除的请求，指令M10 （源端使用）
         **/
        public virtual void sendM10()
        {

        }

        /**
         * 源端使用，发送M11 更新单条数据完毕
         **/
        public virtual void sendM11()
        {

        }
        /**
         *   目标端使用，发送 M12  次表数据 更新完毕
         **/
        public virtual void sendM12()
        {

        }

        /**
            * 发送删除表的行数
            */
        public virtual void sendM13(SyncTaskItem item, uint count)
        {

        }
        /**
       * 发送删除数据
       */
        public virtual void sendM14(MergeDataEntry mde)
        {

        }
        /**  
         * 目标端 发送 M15 删除完成
         */
        public virtual void sendM15(bool b)
        {

        }

        /**
         * 源端 发送M19 所有同步结束，执行清理或者 刷新 同步状态
         **/
        public virtual void sendM19()
        {

        }
        /**
         * 目标端发送 M20 所有同步结束，执行清理或者 刷新 同步状态
         **/
        public virtual void sendM20()
        {

        }
        /**
         17.   目标端远程请求大文件删除请求M31
         **/
        public virtual void sendM31()
        {
        }
        /**
         18.   目标端远程请求大文件传送请求M33
         **/
        public virtual void sendM33()
        {
        }

        #endregion
    }
}
