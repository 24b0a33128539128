/*
 * Keeps a metadata store in step with a watched folder tree by turning file-system events into
 * store entries on one background thread. FileSystemWatcher handlers only capture the path, change
 * type, current state and syncing-file fields into a WatcherMessage. They enqueue it under LockObj
 * and set messageSignal. The worker in Run drains the queue and drops events caused by the file
 * being synced. It raises OnSyncInterrupt for relevant events seen in Syncing state, then writes
 * entries under thisLock. Callers construct, then call Start; EndWatcher and BeginWatcher switch
 * Syncing and Normal, and Dispose tears everything down.
 */
using SyncMetaData;
using SyncMetaData.Metadata;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Threading;

namespace SyncMetaData
{
    /// <summary>
    /// Each instance owns one FileSystemWatcher, one worker thread and one hidden lock file in the
    /// watched root; Dispose stops the thread, detaches the watcher and releases the file.
    /// </summary>
    public class Watcher
    {
        /// <summary>
        /// Normal marks ordinary local edits. Syncing marks a sync in progress, which the worker
        /// uses both to decide on OnSyncInterrupt and to enable the directory branch of
        /// IsUpdatedBySyncingFile.
        /// </summary>
        enum WatcherState
        {
            Normal = 0,
            Syncing = 1
        }
        #region  #Function - Start & End FileSystemWatcher (Public)

        /// <summary>
        /// 监视器类，构造函数
        /// </summary>
        /// <param name="filePath">监视路径</param>
        /// <param name="data">内存中的数据结构引用</param>
        /// <param name="metaStorePath">持久化数据文件所在路径</param>
        /// <param name="watcherType">共享文件夹种类</param>
        [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
        public Watcher(string filePath, PELRAVELMetaDataStore data, string metaStorePath, WatcherType watcherType)
        {
            // The worker thread starts before the fields below are set. Run only blocks on
            // messageSignal, which field initializers create first, and no events are queued until
            // Start enables raising.
            StartThread();

            this.basePath = filePath;
            this._data = data;
            this._metaStorepath = metaStorePath;
            this._watcherType = watcherType;

            // Opened before the watcher is built; fs stays null when the file cannot be opened
            // exclusively, and the watcher is still set up either way.
            fs = OpenLockFile();

            _watcher = new FileSystemWatcher();
            _watcher.IncludeSubdirectories = true;
            _watcher.Path = filePath;
            // FileName and DirectoryName cover creation, deletion and renames, and LastWrite
            // covers content writes, across all subdirectories; a change to attributes alone
            // raises nothing.
            _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
            _watcher.Filter = "*.*";

            // Handlers are attached here while raising is still off, so the first event after
            // Start already reaches AddMsg.
            _watcher.Changed += new FileSystemEventHandler(OnChanged);
            _watcher.Created += new FileSystemEventHandler(OnCreated);
            _watcher.Deleted += new FileSystemEventHandler(OnDeleted);
            _watcher.Renamed += new RenamedEventHandler(OnRenamed);
        }

        /// <summary>
        /// 设置正在同步的文件
        /// </summary>
        /// <param name="filepath"></param>
        public void SetSyncingFile(string filepath)
        {
            // Arms the side-effect filter: while LastSyncFileClearTime is null, every event on
            // this exact path is ignored, however long the sync takes.
            SyncFilePath = filepath;
            LastSyncFileClearTime = null;
        }

        /// <summary>
        /// 清除设置的同步文件信息
        /// </summary>
        public void ClearSyncingFile()
        {
            // SyncFilePath is kept, so events on it are now ignored only within one second after
            // this time, absorbing trailing write notifications. Each message copies both fields
            // when queued, so the filter uses the values in force at event time, not at processing
            // time.
            LastSyncFileClearTime = DateTime.Now;
        }

        /// <summary>
        /// 检查是否属于正在同步的临时文件产生的副作用
        /// </summary>
        /// <param name="msg">监视消息</param>
        /// <returns>true：被正在同步的文件修改，并忽略本次修改，false：不属于被临时
        /// 同步文件修改的情况，就按一般文件变更处理</returns>
        private bool IsUpdatedBySyncingFile(WatcherMessage msg)
        {
            // 如果远端没有正在同步的文件，直接返回
            if (string.IsNullOrEmpty(msg.RecvSyncFilePath)) return false;

            // Both paths are lowered so the comparison ignores case, matching the lowercased keys
            // used elsewhere in this class.
            string changedFilePath = msg.FilePath.ToLowerInvariant();
            string syncFilePath = msg.RecvSyncFilePath.ToLowerInvariant();

            DateTime timestamp = msg.Timestamp;
            WatcherState state = msg.RecvState;

            DateTime? lastSyncFileClearTime = msg.RecvLastSyncFileClearTime;

            // 文件修改的情况
            if (changedFilePath == syncFilePath)
            {
                // 如果之前对集合进行过修改，要判断时间
                if (lastSyncFileClearTime != null)
                {
                    // Example: cleared at 10:00:00.200 and an event stamped 10:00:00.900 gives 0.7
                    // s and is ignored; an event at 10:00:01.300 gives 1.1 s and is processed, as
                    // is one stamped before the clear (negative span).
                    double secondSpan = (timestamp - (DateTime)lastSyncFileClearTime).TotalSeconds;
                    if (0 <= secondSpan && secondSpan < 1) return true;
                }
                else
                {
                    // No clear time yet means the sync is still running, so any event on that file
                    // is its side effect.
                    return true;
                }
            }
            // 文件新增到目录中的情况
            else if (!File.Exists(changedFilePath) && 
                Directory.Exists(changedFilePath) &&
                state == WatcherState.Syncing)
            {
                // Directory branch, taken only for an existing directory while the message says
                // Syncing. The synced file's parent is found by cutting at the last backslash,
                // e.g. "d:\share\a\b.txt" gives "d:\share\a".
                int lastSlashIndex = syncFilePath.LastIndexOf("\\");
                string syncFilePathParentPath = syncFilePath.Remove(lastSlashIndex);
                // The parent itself always counts as a side effect. Any other ancestor counts only
                // as a whole-segment prefix: for parent "d:\share\ab\c", the changed directory
                // "d:\share\a" is a prefix but the next character is 'b', not a backslash, so it
                // is not matched.
                if (changedFilePath == syncFilePathParentPath) return true;
                else
                {
                    // 先判断被监听文件地址以正在被督导的文件地址开始
                    if (syncFilePathParentPath.IndexOf(changedFilePath) == 0)
                    {
                        // 再判断正在被修改的目录地址，下一个字符是\号
                        if (syncFilePathParentPath[changedFilePath.Length].ToString() == "\\")
                        {
                            // 再判断时间
                            DateTime createTime = Directory.GetCreationTime(changedFilePath);
                            // A matching ancestor is ignored only if it was created less than a
                            // second before the event, e.g. created at 10:00:00.100 and event at
                            // 10:00:00.500 gives 0.4 s; an older, existing directory is processed
                            // normally.
                            double secondSpan = (timestamp - createTime).TotalSeconds;
                            if (0 <= secondSpan && secondSpan < 1) return true;
                        }
                    }
                }
            }

            // Any other case, including a sync file set but an event outside the window, is
            // handled as a normal change.
            return false;
        }

        /// <summary>
        /// 改变监听器状态（线程安全）
        /// </summary>
        /// <param name="state"></param>
        private void ChangeState(WatcherState state)
        {
            // Only the write is taken under LockStateObj; setting the state it already has does
            // nothing.
            if (State != state)
            {
                lock (LockStateObj)
                {
                    State = state;
                }
            }
        }

        //获取锁定文件句柄
        private FileStream OpenLockFile()
        {
            // The lock file sits in the watched root, named "Temp" plus the watcher type plus
            // ".MetaData". Its hidden attribute keeps Create and Change from recording it, and
            // GetFiles also drops names ending in MetaData.
            string LockFilepath = basePath + @"\Temp" + _watcherType.ToString() + ".MetaData";

            if (!File.Exists(LockFilepath))
            {
                FileStream fs1 = File.Create(LockFilepath);
                fs1.Close();
                FileInfo finfo = new FileInfo(LockFilepath);
                finfo.Attributes = FileAttributes.Hidden | FileAttributes.Archive;
            }
            else
            {
                // Attributes are set on an existing file too, so a lock file left from an earlier
                // run is hidden again.
                FileInfo finfo = new FileInfo(LockFilepath);
                finfo.Attributes = FileAttributes.Hidden | FileAttributes.Archive;
            }

            try
            {
                // FileShare.None holds the file exclusively for this instance's life; any open
                // failure, such as another process already holding it, yields null instead of an
                // exception.
                return File.Open(LockFilepath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// 启动监视器
        /// </summary>
        public void Start()
        {
            // Events start flowing only here; the state is also reset to Normal.
            _watcher.EnableRaisingEvents = true;

            ChangeState(WatcherState.Normal);
        }

        /// <summary>
        /// 供本地监视器调用的，启动监视器
        /// </summary>
        public void BeginWatcher()
        {
            // Events queued from now on carry Normal and so skip the OnSyncInterrupt check and the
            // directory side-effect filter.
            ChangeState(WatcherState.Normal);
        }

        /// <summary>
        /// 供本地监视器调用的，结束监视器
        /// </summary>
        public void EndWatcher()
        {
            // Events queued from now on carry Syncing, which enables both the interruption check
            // and the directory side-effect filter in the worker.
            ChangeState(WatcherState.Syncing);
        }

        /// <summary>
        /// 返回目录监视器是否处理繁忙状态（即是否有操作文件或数据）
        /// </summary>
        /// <returns></returns>
        public bool IsBusy()
        {
            // True while any message waits or the worker is applying one.
            if (MessageQueue.Count > 0 || IsUpdating)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 资源释放
        /// </summary>
        public void Dispose()
        {
            // Cleared first so the loop in Run stops. The order is stop flag, signal, thread,
            // watcher, lock file; Run treats both ThreadAbortException and ObjectDisposedException
            // as a normal exit.
            IsTrdRunning = false;

            messageSignal.Dispose();
            CloseThread();
            CloseWatcher();

            FreeLockedFile();
        }
        #endregion

        #region # Function - 线程处理
        /// <summary>
        ///  启动线程，初始化相关信息
        /// </summary>
        private void StartThread()
        {
            // Set before the thread starts so the loop condition in Run is already true when it
            // begins.
            IsTrdRunning = true;
            TrdWatcher = new Thread(Run);
            // A background thread does not keep the process alive if Dispose is never called.
            TrdWatcher.IsBackground = true;
            TrdWatcher.Start();
        }

        /// <summary>
        /// 关闭线程处理
        /// </summary>
        private void CloseThread()
        {
            IsTrdRunning = false;

            if (TrdWatcher != null && TrdWatcher.IsAlive)
            {
                try
                {
                    // Abort ends Run even while it waits on messageSignal. On a runtime that
                    // rejects Abort, the exception is caught and the reference is still cleared in
                    // finally.
                    TrdWatcher.Abort();
                }
                catch (Exception)
                {  // 这种情况可能目前不会发生
                }
                finally
                {
                    TrdWatcher = null;
                }
            }
        }
        #endregion

        #region # Function - NotifyWatcher ：通知线程有信息了，可以处理
        /// <summary>
        /// 通知线程来处理数据
        /// </summary>
        private void NotifyWatcher()
        {
            try
            {
                // Events can still arrive after Dispose has released messageSignal and before the
                // watcher is closed, so any failure to signal is swallowed.
                messageSignal.Set();
            }
            catch (ObjectDisposedException)
            {
            }
            catch
            {
            }
        }
        #endregion

        #region # Function - Run ： 阻塞主线程
        /// <summary>
        /// 处理线程：信号阻塞处理线程
        /// </summary>
        private void Run()
        {
            try
            {
                // AutoResetEvent does not count signals, so one Set can stand for many queued
                // messages; each wake therefore drains the whole queue rather than one item.
                while (IsTrdRunning)
                {
                    // 阻塞直接收到消息
                    messageSignal.WaitOne();

                    // Count is read outside LockObj. A message added after this loop ends has
                    // already set the signal, so the next WaitOne returns at once and the message
                    // is not stranded.
                    while (MessageQueue.Count > 0)
                    {
                        // 取出消息
                        WatcherMessage Msg = DequeueMessage();

                        ProcessMessage(Msg);

                        // A 1 ms pause between messages yields the CPU during bursts of events.
                        Thread.Sleep(1);
                    }
                }
            }
            catch (ThreadAbortException)
            {// 外部线程强制关闭
                ;
            }
            catch (ObjectDisposedException)
            {
                // 信号已被释放
            }
        }
        #endregion

        #region # Function - ProcessMessage ：具体操作，对消息发送后果处理
        /// <summary>
        /// 处理消息
        /// </summary>
        /// <param name="msg"></param>
        private void ProcessMessage(WatcherMessage msg)
        {
            // Cleared again on both exits below, so IsBusy stays true until the message is fully
            // handled.
            IsUpdating = true;

            // 快速判断是否是由于临时同步文件产生的副作用
            // 是的话就直接返回
            if (IsUpdatedBySyncingFile(msg))
            {
                IsUpdating = false;
                return;
            }

            // OnSyncInterrupt is raised only for an event queued in Syncing state, after sync side
            // effects are filtered out and before the store records the change. The handler runs
            // on the worker thread.
            if (msg.RecvState == WatcherState.Syncing && IsInterrupt(msg) && OnSyncInterrupt != null) { OnSyncInterrupt(msg.FilePath); }

            // Update swallows every exception, so a message that fails to apply does not stop the
            // loop.
            Update(msg);


            IsUpdating = false;
        }
        #endregion

        #region # Function - AddMsg ：新消息加入消息队列
        /// <summary>
        /// 添加消息到待处理消息序列
        /// </summary>
        /// <param name="msg"></param>
        private void AddMsg(WatcherMessage msg)
        {
            // Runs on FileSystemWatcher callback threads; LockObj serializes them with
            // DequeueMessage and ClearMessageQueue.
            lock (LockObj)
            {
                MessageQueue.Enqueue(msg);
            }

            // Signalled after the lock is released, when the message is already in the queue for
            // the worker to see.
            NotifyWatcher();
        }
        #endregion

        #region # Function 待处理消息队列 加入消息和确认消息数量（清空消息队列） DequeueMessage ClearMessageQueue (线程安全 私有)
        /// <summary>
        /// 获取待处理的消息队列中最老的消息
        /// </summary>
        /// <returns></returns>
        private WatcherMessage DequeueMessage()
        {
            WatcherMessage Msg = null;
            lock (LockObj)
            {
                // Raised before the queue shrinks, so IsBusy never sees an empty queue and a
                // cleared flag while a message is still to be applied.
                IsUpdating = true;
                Msg = MessageQueue.Dequeue();
            }

            return Msg;
        }

        /// <summary>
        /// 清空目录监视器消息队列
        /// </summary>
        private void ClearMessageQueue()
        {
            lock (LockObj)
            {
                if (MessageQueue.Count > 0)
                {
                    MessageQueue.Clear();
                }
            }
        }
        #endregion

        #region Function - Update Change Create Delete Renamed


        /// <summary>
        /// 更新消息
        /// </summary>
        /// <param name="msg"></param>
        private void Update(WatcherMessage msg)
        {
            try
            {
                // Each handler checks the disk again when the message is processed, so a path that
                // has changed or vanished since the event is judged by its current state.
                switch (msg.ChangeType)
                {
                    case WatcherChangeTypes.Created:
                        Create(msg);
                        break;
                    case WatcherChangeTypes.Changed:
                        Change(msg);
                        break;
                    case WatcherChangeTypes.Deleted:
                        Delete(msg);
                        break;
                    case WatcherChangeTypes.Renamed:
                        Renamed(msg);
                        break;
                    // A combined Created|Deleted value is not a single event type and, like any
                    // other unlisted value, records nothing.
                    case WatcherChangeTypes.Created | WatcherChangeTypes.Deleted:
                    default:
                        break;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 检查是否触发人工干预
        /// </summary>
        /// <param name="msg"></param>
        private bool IsInterrupt(WatcherMessage msg)
        {
            // Each check applies the same disk, hidden-file and Thumbs.db tests as the matching
            // handler, except that the change check also requires the item to be in the store
            // already. Any exception counts as no interruption.
            try
            {
                switch (msg.ChangeType)
                {
                    case WatcherChangeTypes.Created:
                        return CheckInterruptCreateEvent(msg);
                    case WatcherChangeTypes.Changed:
                        return CheckInterruptChangeEvent(msg);
                    case WatcherChangeTypes.Deleted:
                        return CheckInterruptDeleteEvent(msg);
                    case WatcherChangeTypes.Renamed:
                        return CheckInterruptRenamedEvent(msg);
                    default:
                        break;
                }
            }
            catch (Exception)
            {

            } return false;
        }

        private bool CheckInterruptChangeEvent(WatcherMessage msg)
        {
            // A change interrupts only for an existing visible file that the store already knows,
            // looked up by relative path; edits to untracked files do not interrupt.
            if (File.Exists(msg.FilePath) && ((new FileInfo(msg.FilePath)).Attributes & FileAttributes.Hidden) != FileAttributes.Hidden && _data.ContainItem(GetRelativePath(msg.FilePath))) { return true; }
            return false;
        }
        private bool CheckInterruptCreateEvent(WatcherMessage msg)
        {
            // A created file interrupts unless hidden or its path contains "Thumbs.db" (a
            // case-sensitive substring test on the full path). A created directory interrupts if
            // any file found by GetFiles passes the same test.
            if (File.Exists(msg.FilePath))
            {
                if (((new FileInfo(msg.FilePath)).Attributes & FileAttributes.Hidden) != FileAttributes.Hidden && !msg.FilePath.Contains("Thumbs.db"))
                { return true; }
            }
            else if (Directory.Exists(msg.FilePath))
            {
                List<string> ls = new List<string>();
                GetFiles(msg.FilePath, ref ls);
                foreach (string path in ls)
                {
                    if (((new FileInfo(path)).Attributes & FileAttributes.Hidden) != FileAttributes.Hidden && !path.Contains("Thumbs.db")) { return true; }
                }
            }
            return false;
        }
        private bool CheckInterruptDeleteEvent(WatcherMessage msg)
        {
            // A deleted path is looked up in the physical map by its lowercased relative path. If
            // absent, it is treated as a folder and interrupts when any store entry not yet marked
            // Deleted lies beneath it at any depth, per IsParentFolder.
            if (_data.mdBase._PhysicDataMap.ContainsKey(GetRelativePath(msg.FilePath.ToLowerInvariant())))
            {
                if (!msg.FilePath.Contains("Thumbs.db")) { return true; }
            }
            else
            {
                var relativePath = GetRelativePath(msg.FilePath).ToLowerInvariant();
                var trackedPaths = from n in _data.mdBase._PhysicDataStore.Values
                              where IsParentFolder(n._itemPath, relativePath) && (n.FileChangedFlage != WatcherChangeTypes.Deleted)
                              select n._itemPath;
                var files = trackedPaths.ToList();
                if (files.Count > 0) { return true; }
            }
            return false;
        }
        private bool CheckInterruptRenamedEvent(WatcherMessage msg)
        {
            // Same test as for creation, applied to the new path; the old path is not examined.
            if (File.Exists(msg.FilePath))
            {
                if (((new FileInfo(msg.FilePath)).Attributes & FileAttributes.Hidden) != FileAttributes.Hidden && !msg.FilePath.Contains("Thumbs.db"))
                { return true; }
            }
            else if (Directory.Exists(msg.FilePath))
            {
                List<string> ls = new List<string>();
                GetFiles(msg.FilePath, ref ls);
                foreach (string path in ls)
                {
                    if (((new FileInfo(path)).Attributes & FileAttributes.Hidden) != FileAttributes.Hidden && !path.Contains("Thumbs.db")) { return true; }
                }
            }
            return false;
        }


        #region FileSystemWatcher Events
        /// <summary>
        /// 监视目录中发生的变更：确认
        /// </summary>
        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            // State, SyncFilePath and LastSyncFileClearTime are copied now, so the worker judges
            // the event by the sync status when it happened, not when it is dequeued.
            AddMsg(new WatcherMessage(e.FullPath, e.ChangeType, SyncFilePath, LastSyncFileClearTime, State));
        }

        /// <summary>
        /// 目录监视器中发生的文件重命名事件
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        void OnRenamed(object source, RenamedEventArgs e)
        {
            // Renames carry both paths; Renamed uses OldFullPath to mark the old entries as
            // deleted.
            AddMsg(new WatcherMessage(e.FullPath, e.OldFullPath, e.ChangeType, SyncFilePath, LastSyncFileClearTime, State));
        }

        /// <summary>
        /// 目录监视器中发生的文件创建事件
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        void OnCreated(object source, FileSystemEventArgs e)
        {
            AddMsg(new WatcherMessage(e.FullPath, e.ChangeType, SyncFilePath, LastSyncFileClearTime, State));
        }

        /// <summary>
        /// 目录监视器中发生的文件删除事件
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        void OnDeleted(object source, FileSystemEventArgs e)
        {
            AddMsg(new WatcherMessage(e.FullPath, e.ChangeType, SyncFilePath, LastSyncFileClearTime, State));
        }
        #endregion

        // 文件变更
        private void Change(WatcherMessage msg)
        {
            // Hidden files and paths that no longer exist are skipped; a directory's LastWrite
            // change fails File.Exists and records nothing.
            if (File.Exists(msg.FilePath) && ((new FileInfo(msg.FilePath)).Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
            {
                // The timestamp is the file's last-write time as read now, which may be later than
                // the event itself.
                PhysicDataEntry ent = new PhysicDataEntry(GetRelativePath(msg.FilePath),
                                   WatcherChangeTypes.Changed, File.GetLastWriteTime(msg.FilePath));

                lock (thisLock)
                {
                    _data.Update(ent);
                }
            }
        }

        // 创建文件
        private void Create(WatcherMessage msg)
        {
            // A file is recorded alone; a new directory is expanded to every visible file beneath
            // it, since one directory event can stand for many files.
            if (File.Exists(msg.FilePath))
            {
                if (((new FileInfo(msg.FilePath)).Attributes & FileAttributes.Hidden) != FileAttributes.Hidden && !msg.FilePath.Contains("Thumbs.db"))
                {
                    PhysicDataEntry ent = new PhysicDataEntry(GetRelativePath(msg.FilePath), msg.ChangeType, File.GetLastWriteTime(msg.FilePath));
                    lock (thisLock)
                    {
                        _data.CreateItem(ent);
                    }
                }
            }
            else if (Directory.Exists(msg.FilePath))
            {
                List<string> files = new List<string>();
                GetFiles(msg.FilePath, ref files);

                foreach (string path in files)
                {
                    PhysicDataEntry ent = new PhysicDataEntry(GetRelativePath(path),
                                        msg.ChangeType, File.GetLastWriteTime(path));
                    lock (thisLock)
                    {
                        _data.CreateItem(ent);
                    }
                }
            }
        }

        //删除文件操作
        private void Delete(WatcherMessage msg)
        {
            // A deleted path cannot be inspected on disk, so the store decides: a path in the
            // physical map is one file, anything else is treated as a folder.
            if (_data.mdBase._PhysicDataMap.ContainsKey(GetRelativePath(msg.FilePath.ToLowerInvariant())))
            {
                if (!msg.FilePath.Contains("Thumbs.db"))
                {
                    // A file deletion goes through CreateItem with the Deleted flag and the
                    // current time as its timestamp.
                    PhysicDataEntry ent = new PhysicDataEntry(GetRelativePath(msg.FilePath), WatcherChangeTypes.Deleted, DateTime.Now);
                    lock (thisLock)
                    {
                        _data.CreateItem(ent);
                    }
                }
            }
            else
            {//删除文件夹
                // Every stored entry at any depth below the folder and not already Deleted is
                // updated to Deleted; e.g. deleting "docs" marks "docs\a.txt" and "docs\x\b.txt"
                // but not "docs2\c.txt".
                var relativePath = GetRelativePath(msg.FilePath).ToLowerInvariant();
                var trackedPaths = from n in _data.mdBase._PhysicDataStore.Values
                              where IsParentFolder(n._itemPath, relativePath) && (n.FileChangedFlage != WatcherChangeTypes.Deleted)
                              select n._itemPath;
                // ToList finishes reading the store before any Update call changes it.
                var files = trackedPaths.ToList();
                foreach (var f in files)
                {
                    PhysicDataEntry ent = new PhysicDataEntry(f, WatcherChangeTypes.Deleted, DateTime.Now);
                    lock (thisLock)
                    {
                        _data.Update(ent);
                    }
                }    // 深度遍历的结果，可能包含Thumbs.db文件在里面
            }
        }

        // 文件重命名
        private void Renamed(WatcherMessage msg)
        {
            // A rename is recorded as a Created entry for the new path and a Deleted entry for the
            // old one, both applied under one lock.
            if (File.Exists(msg.FilePath))
            {
                if (((new FileInfo(msg.FilePath)).Attributes & FileAttributes.Hidden) != FileAttributes.Hidden && !msg.FilePath.Contains("Thumbs.db"))
                {
                    PhysicDataEntry ent = new PhysicDataEntry(GetRelativePath(msg.FilePath), WatcherChangeTypes.Created, File.GetLastWriteTime(msg.FilePath));

                    PhysicDataEntry del = new PhysicDataEntry(GetRelativePath(msg.OldFilePath), WatcherChangeTypes.Deleted, DateTime.Now);
                    lock (thisLock)
                    {
                        _data.CreateItem(ent);
                        _data.CreateItem(del);
                    }
                }
            }
            else if (Directory.Exists(msg.FilePath))
            {
                List<string> files = new List<string>();
                GetFiles(msg.FilePath, ref files);

                foreach (string path in files)
                {
                    if (((new FileInfo(path)).Attributes & FileAttributes.Hidden) != FileAttributes.Hidden && !path.Contains("Thumbs.db"))
                    {
                        PhysicDataEntry ent = new PhysicDataEntry(GetRelativePath(path), WatcherChangeTypes.Created, File.GetLastWriteTime(path));
                        // Each file is mapped back to its old path by swapping the new directory
                        // prefix for the old one; e.g. new "D:\S\b", old "D:\S\a" maps
                        // "D:\S\b\x.txt" to "D:\S\a\x.txt".
                        string temp = path.Replace(msg.FilePath, msg.OldFilePath);
                        PhysicDataEntry del = new PhysicDataEntry(GetRelativePath(temp), WatcherChangeTypes.Deleted, DateTime.Now);

                        lock (thisLock)
                        {
                            _data.Update(ent);
                            _data.Update(del);
                        }    // 深度遍历的结果，可能包含Thumbs.db文件在里面
                    }
                }
            }
        }
        #endregion

        #region Function - IsParentfolder
        /// <summary>
        /// 监控的路径是否是父路径的子孙路径
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="parentFolderPath"></param>
        /// <returns></returns>
        private bool IsParentFolder(string filePath, string parentFolderPath)
        {
            try
            {
                // filePath is lowered here but parentFolderPath is used as given, so callers pass
                // it lowered. For "a", both "a\b.txt" and "a\c\d.txt" match, while "ab\c.txt"
                // fails the backslash test. A path with no backslash throws in Remove and returns
                // false.
                string temp = filePath.ToLowerInvariant();
                //所有层次的子文件夹，都包含父路径。
                if (temp.Contains(parentFolderPath))
                {
                    int lastSlashIndex = temp.LastIndexOf("\\");
                    temp = temp.Remove(lastSlashIndex);

                    if (temp == parentFolderPath) return true; // 剔除所有层次的子文件夹
                    else
                    {
                        if (temp.IndexOf(parentFolderPath) == 0)
                        {
                            if (temp[parentFolderPath.Length].ToString() == "\\")//继续剔除更深层次的子文件夹
                                return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }


        /// <summary>
        /// 获取文件的相对路径
        /// </summary>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        private string GetRelativePath(string fullPath)
        {
            // fullPath must start with basePath followed by one separator. For example, with
            // basePath "D:\Share" (8 chars), "D:\Share\a\b.txt" loses 9 chars and becomes
            // "a\b.txt". A separator that ends basePath, as in "D:\", is that one separator.
            return fullPath.Remove(0, basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1);
        }
        #endregion

        #region Function - GetFile 返回文件列表 绝对路径和相对路径
        /// <summary>
        /// 使用深度遍历算法，查看目录下的所有文件  （路径过滤：.metadata，隐藏文件）
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <param name="files"></param>
        private void GetFiles(string directoryPath, ref List<string> files)
        {
            // Appends to the caller's list the full path of every file under directoryPath at any
            // depth. A missing directory or a failed enumeration adds nothing; the failure is only
            // printed to the console.
            List<string> scrFiles = new List<string>();  //源文件列表

            if (Directory.Exists(directoryPath))
            {
                try
                {
                    scrFiles = Directory.GetFiles(directoryPath, "*.*", SearchOption.AllDirectories).ToList();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }

            //过滤掉SyncFolder中的Temp文件，Temp文件都是隐藏文件
            foreach (string filepath in scrFiles)
            {
                // Attributes are read per file; a file removed between listing and this read makes
                // the read throw, which the try blocks in Update and IsInterrupt absorb.
                FileAttributes attributes = (new FileInfo(filepath)).Attributes;
                // Drops hidden files and any path ending in "MetaData" (case-sensitive), which
                // covers the lock file.
                if (!(filepath.EndsWith("MetaData") || ((attributes & FileAttributes.Hidden) == FileAttributes.Hidden)))
                {
                    files.Add(filepath);
                }
            }
        }

        /// <summary>
        /// 使用深度遍历算法，查看目录下的所有文件（相对路径）  （路径过滤：.metadata，隐藏文件）
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <param name="files"></param>
        private void GetFiles(string directoryPath, List<string> files, int flag)
        {
            List<string> scrFiles = new List<string>();  //源文件列表

            if (Directory.Exists(directoryPath))
            {
                try
                {
                    scrFiles = Directory.GetFiles(directoryPath, "*.*", SearchOption.AllDirectories).ToList();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }

            //过滤掉SyncFolder中的Temp文件，Temp文件都是隐藏文件
            foreach (string filepath in scrFiles)
            {
                FileAttributes attributes = (new FileInfo(filepath)).Attributes;
                if (!(filepath.EndsWith("MetaData") || ((attributes & FileAttributes.Hidden) == FileAttributes.Hidden)))
                {
                    files.Add(GetRelativePath(filepath));
                }
            }
        }
        #endregion

        //剔除OLK缓存的文件
        private List<string> TheLeftFiles(PELRAVELMetaDataStore data, string fullPath)
        {
            List<string> actualFiles = new List<string>();
            List<string> leftFiles = new List<string>();

            GetFiles(fullPath, actualFiles, 0);

            IEnumerable<string> list = from n in data.mdBase._PhysicDataStore.Values
                                       where n.FileChangedFlage != WatcherChangeTypes.Deleted
                                       select n._itemPath;

            foreach (string p in list)
            {
                if (!actualFiles.Contains(p))
                {
                    leftFiles.Add(p);
                }
            }

            return leftFiles;
        }

        #region 资源释放 --CloseWatcher FreeLockedFile
        /// <summary>
        /// 关闭监视器
        /// </summary>
        private void CloseWatcher()
        {
            if (_watcher == null)
                return;
            // 移除事件处理
            _watcher.Changed -= new FileSystemEventHandler(OnChanged);
            _watcher.Created -= new FileSystemEventHandler(OnCreated);
            _watcher.Deleted -= new FileSystemEventHandler(OnDeleted);
            _watcher.Renamed -= new RenamedEventHandler(OnRenamed);

            // 释放监视器
            try
            {
                // Failures here are swallowed so Dispose still goes on to release the lock file.
                _watcher.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 释放文件句柄
        /// </summary>
        private void FreeLockedFile()
        {
            try
            {
                if (fs != null)
                {
                    // Closing fs ends the exclusive hold from OpenLockFile; a delete that then
                    // fails, such as when another process holds the file, is ignored.
                    fs.Close();
                }
                // Must build the same path as OpenLockFile so the file opened there is the one
                // deleted.
                string LockFilepath = basePath + @"\Temp" + _watcherType.ToString() + ".MetaData";

                if (File.Exists(LockFilepath)) { File.Delete(LockFilepath); }
            }
            catch { }
        }
        #endregion

        #region Function - Save  写字典表到存储metadatastore
        /// <summary>
        /// 持久化数据到文件中
        /// </summary>
        public void Save()
        {
            try
            {
                // Writes only when the store file, named after the watcher type plus ".MetaData",
                // already exists in _metaStorepath; Save never creates it, and any failure is
                // ignored.
                FileInfo fi = new FileInfo(_metaStorepath + @"\" + _watcherType.ToString() + ".MetaData");

                if (File.Exists(fi.FullName))
                {
                    _data.mdBase.WriteStoreToFile(_metaStorepath, _watcherType.ToString());
                }
            }
            catch { }
        }
        #endregion

        public delegate void dlg_OnSyncInterrupt(string filepath);
        /// <summary>
        /// Receives the event's full path, which for renames is the new path.
        /// </summary>
        public event dlg_OnSyncInterrupt OnSyncInterrupt;

        #region Variable - Thread
        private Thread TrdWatcher = null;

        /// <summary>
        /// 线程处理指示
        /// </summary>
        private bool IsTrdRunning = true;
        /// <summary>
        /// 主线程阻塞信号
        /// </summary>
        private AutoResetEvent messageSignal = new AutoResetEvent(false);
        /// <summary>
        /// Guards MessageQueue. LockStateObj and thisLock are separate locks, and this class never
        /// takes one while holding another.
        /// </summary>
        private object LockObj = new object();
        private Queue<WatcherMessage> MessageQueue = new Queue<WatcherMessage>();
        private List<string> files = new List<string>();
        /// <summary>
        /// Written only on the worker thread and read by IsBusy from any thread.
        /// </summary>
        private bool IsUpdating;
        #endregion

        #region Variable -FileSystemWatcher
        private string basePath;
        private PELRAVELMetaDataStore _data;
        private FileSystemWatcher _watcher;
        private string _metaStorepath;  //持久化数据文件
        private WatcherType _watcherType;
        #endregion
        private System.Threading.Timer m_timer;


        #region Variable - Watcher states
        private object LockStateObj = new object();
        /// <summary>
        /// Read without locking by the event handlers each time a message is built.
        /// </summary>
        private WatcherState State;
        /// <summary>
        /// An empty SyncFilePath turns the side-effect filter off; a null LastSyncFileClearTime
        /// means the sync file is still being written.
        /// </summary>
        private string SyncFilePath = string.Empty;
        private DateTime? LastSyncFileClearTime = null;
        #endregion

        /// <summary>
        /// For 线程安全
        /// </summary>
        private object thisLock = new object();
        /// <summary>
        /// Null when OpenLockFile could not get exclusive access.
        /// </summary>
        private FileStream fs = null;   //供同步文件的时候锁定文件用，千万不可以释放，释放了就无用。

        /// <summary>
        /// 监视消息
        /// </summary>
        private class WatcherMessage
        {
            public string FilePath;
            /// <summary>
            /// Set only by the rename constructor; null for other events.
            /// </summary>
            public string OldFilePath;
            public WatcherChangeTypes ChangeType;
            /// <summary>
            /// Taken when the event handler builds the message, so the one-second windows in
            /// IsUpdatedBySyncingFile measure from the event, not from processing.
            /// </summary>
            public DateTime Timestamp;
            public WatcherState RecvState;
            public string RecvSyncFilePath = string.Empty;
            public DateTime? RecvLastSyncFileClearTime = null;

            public WatcherMessage(string path, WatcherChangeTypes changeType, string syncFilepath, DateTime? lastSyncFileClearTime, WatcherState state)
            {
                FilePath = path;
                ChangeType = changeType;
                Timestamp = DateTime.Now;
                RecvSyncFilePath = syncFilepath;
                RecvLastSyncFileClearTime = lastSyncFileClearTime;
                RecvState = state;
            }

            public WatcherMessage(string path, string oldPath, WatcherChangeTypes changeType, string syncFilepath, DateTime? lastSyncFileClearTime, WatcherState state)
            {
                FilePath = path;
                OldFilePath = oldPath;
                ChangeType = changeType;
                Timestamp = DateTime.Now;
                RecvSyncFilePath = syncFilepath;
                RecvLastSyncFileClearTime = lastSyncFileClearTime;
                RecvState = state;
            }
        }
    }
}
