/*
 * Keeps the metadata for one watched folder or file in step with the disk and hands it to
 * synchronization. The constructor seeds the store with the device id and sync times and makes a
 * per-group folder under the common documents folder. CheckMetadata then either reconciles a saved
 * metadata file against a fresh disk scan or builds a new table from that scan, and only after
 * that does a Watcher start on its own thread. Each scan fills the files list and
 * directoryInfoDic, which the reconcile and create steps then read. Later calls to GetKnowledge,
 * GetUpdateItems and UpdateMetadata pass through to the store.
 */
using SyncMetaData.Metadata;
using Timers = System.Timers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace SyncMetaData
{
    /// <summary>
    /// 本地文件或文件夹的存贮
    /// </summary>
    public class DataSource : DataBase
    {
        #region 属性

        /// <summary>
        /// 监视路径
        /// </summary>
        private string _directoryPath { get; set; }

        /// <summary>
        /// 元数据存储路径
        /// </summary>
        private string _metadataStorePath { get; set; }
        #endregion 属性

        #region 字段

        /// <summary>
        /// Runs watcher.Start, so the constructor returns without waiting for the watcher.
        /// </summary>
        private Thread watcherThread;
        private Thread checkMetaThread;
        /// <summary>
        /// Full paths found by GetFiles or TraverseFolders. Entries are only added, except when
        /// GetFiles fails and clears the list before falling back. ReadDirectoryInfo and
        /// CreateMetaTable both read it.
        /// </summary>
        private List<string> files = new List<string>();
        /// <summary>
        /// Relative path to last write time, taken from the latest scan. ASyncUpdate removes each
        /// path it matches to a stored entry, so whatever is left afterwards counts as a new file.
        /// </summary>
        private Dictionary<string, DateTime> directoryInfoDic = new Dictionary<string, DateTime>();
        /// <summary>
        /// Stays true until CheckMetadata has finished on either branch.
        /// </summary>
        public bool isChecking = true;

        #endregion 字段

        #region 构造的方法

        /// <summary>
        /// 构造的方法
        /// </summary>
        /// <param name="watchPath"></param>
        /// <param name="wType"></param>
        /// <param name="watcherType"></param>
        /// <param name="deviceId"></param>
        /// <param name="lastSyncTime"></param>
        public DataSource(string watchPath, string groupName, WatcherType watcherType, int deviceId, DateTime lastSyncTime, DateTime lastSyncTimeMax)
        {
            // The sync times must be set before CheckMetadata runs, because MetaSelfCheck compares
            // deletion times with m_lastSyncTime.
            this.data = new PELRAVELMetaDataStore();
            data._deviceShortID = deviceId;
            data.m_lastSyncTime = lastSyncTime;
            data.m_lastSyncTimeMax = lastSyncTimeMax;
            this.watchType = watcherType;
            this._directoryPath = watchPath;
            // Each group gets its own folder, and the file inside it is named after watchType, so
            // one group can hold one store per watch type.
            this._metadataStorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"PELRAVEL//DataSync//MetaData", groupName); ;
            //检查是否存元数据存储文件夹
            if (!Directory.Exists(this._metadataStorePath))
            {
                Directory.CreateDirectory(_metadataStorePath);
            }
            // Runs synchronously, before the Watcher exists, so the Watcher is built on the store
            // as already reconciled with the disk.
            CheckMetadata();
            watcher = new Watcher(watchPath, data, _metadataStorePath, watcherType);
            this.watcherThread = new Thread(this.watcher.Start);
            this.watcherThread.Start();

        }

        /// <summary>
        /// Empties all three item dictionaries and the peer knowledge, and restarts CurIndex at 0.
        /// Nothing is written here, so the file on disk keeps the old content until the next
        /// WriteStoreToFile.
        /// </summary>
        public void ClearMetadata()
        {
            //清除元数据
            data.mdBase._MetaDataStore.Clear();
            data.mdBase._PhysicDataMap.Clear();
            data.mdBase._PhysicDataStore.Clear();
            data.mdBase.CurIndex = 0;

            data.mdBase.otherKnowledge.Clear();
        }

        /// <summary>
        /// 检查本地数据是否有元数据
        /// </summary>
        public void CheckMetadata()
        {
            // Builds the same folder\type.MetaData name that MetaDataBase reads and writes.
            string metadataPath = this._metadataStorePath + @"\" + this.watchType.ToString() + ".MetaData";
            if (File.Exists(metadataPath))
            {
                this.ASyncUpdate();
            }
            else
            {

                this.CreateMetaTable();
            }
            this.isChecking = false;
        }

        #endregion 构造的方法

        #region 更新一致性
        /// <summary>
        /// 同步一致性
        /// </summary>
        public void ASyncUpdate()
        {

            // Relative path to the stored last modify time. Add throws ArgumentException if two
            // stored entries carry the same path.
            Dictionary<string, DateTime> storedItems = new Dictionary<string, DateTime>();
            try
            {
                // Any exception while reading, including a type the binder refuses, sends control
                // to the rebuild branch.
                this.data.mdBase = MetaDataBase.ReadStoreFromFile(_metadataStorePath, this.watchType.ToString());
            }
            catch
            {
                // After a failed read the table is rebuilt from a fresh scan by CreateMetaTable,
                // and the method returns early, so none of the reconciliation below runs.
                Console.WriteLine("MetaData corrupted ! Here creates new MetaData !");
                if (Directory.Exists(_metadataStorePath + "\\" + this.watchType.ToString() + ".MetaData"))
                {
                    Directory.Delete(_metadataStorePath + "\\" + this.watchType.ToString() + ".MetaData", true);
                }
                this.CreateMetaTable();
                return;
            }
            //元数据根据时间检查自身一致性
            this.MetaSelfCheck(ref this.data);
            this.ReadDirectoryInfo(this._directoryPath);

            // Three cases per stored path. Example: stored {a: t1, b: t2}, disk {a: t1, c: t3}.
            // Here a matches and is removed from the scan, b is missing and gets a Deleted entry,
            // and c is left over and becomes Created.
            foreach (PhysicDataEntry p in data.mdBase._PhysicDataStore.Values)
            {
                storedItems.Add(p._itemPath, p._lastModifyTime);
            }

            //检查新储存的数据
            foreach (string key in storedItems.Keys)
            {
                //删除文件
                if (!this.directoryInfoDic.ContainsKey(key))
                {

                    // The map is keyed by the lower-cased path, so lookups must lower-case the key
                    // as well.
                    if (data.mdBase._PhysicDataMap.ContainsKey(key.ToLowerInvariant()))
                    {
                        WatcherChangeTypes type = data.mdBase._PhysicDataStore[data.mdBase._PhysicDataMap[key.ToLowerInvariant()]].FileChangedFlage;
                        // A path already flagged Deleted is skipped, so each restart does not
                        // record the same deletion again.
                        if (type != WatcherChangeTypes.Deleted)
                        {
                            PhysicDataEntry deletedEntry = new PhysicDataEntry(key, WatcherChangeTypes.Deleted, DateTime.Now);
                            this.data.Update(deletedEntry);
                        }
                    }
                    continue;
                }
                //本地文件没有修改直接移除
                if (this.directoryInfoDic[key] == storedItems[key])
                {
                    // Removing matched paths is what lets the final loop treat every remaining key
                    // as newly created.
                    this.directoryInfoDic.Remove(key);
                    continue;
                }
                //修改文件
                PhysicDataEntry changedEntry = new PhysicDataEntry(key, WatcherChangeTypes.Changed, this.directoryInfoDic[key]);
                this.data.Update(changedEntry);
                this.directoryInfoDic.Remove(key);
            }

            //对于剩下的原本是不存元数据里的文件都是新增文件
            foreach (string key in this.directoryInfoDic.Keys)
            {
                PhysicDataEntry createdEntry = new PhysicDataEntry(key, WatcherChangeTypes.Created, this.directoryInfoDic[key]);
                this.data.Update(createdEntry);
            }
            // The reconciled store is saved straight away, so a restart compares against this
            // state.
            this.data.mdBase.WriteStoreToFile(_metadataStorePath, this.watchType.ToString());

        }

        #endregion 更新一致性

        #region 重载方法

        /// <summary>
        /// 更新本地元数据并删除本地文件
        /// </summary>
        /// <param name="mergeData"></param>
        public override void UpdateMetadata(MergeDataEntry mergeData)
        {
            // Drops entries whose path leaves the watched root, such as "..\x".
            if (!IsWithinDirectory(mergeData.itemPath))
            {
                return;
            }
            // An entry that started on this device only raises the last-sync maximum from its
            // replica time. Of these, only deletions are applied to the store.
            if (mergeData.deviceShortID == data._deviceShortID)
            {
                //只更新本地文件的replicate版本
                data.UpdateLastSyncMaxTick(mergeData.replicaTickes);
                if (mergeData.FileChangedFlage == WatcherChangeTypes.Deleted)
                {
                    this.data.Update(mergeData, _directoryPath);
                }
                return;
            }
            // Entries from other devices go to the store together with the root, so that it can
            // resolve their relative paths.
            this.data.Update(mergeData, _directoryPath);
        }

        public override ObservableCollection<MergeDataEntry> GetUpdateItems(Knowledge peerKnowledge)
        {
            return this.data.GetUpdateItems(peerKnowledge);
        }

        public override ObservableCollection<MergeDataEntry> GetUpdateItems(Knowledge peerKnowledge, ref Knowledge newKnowledge)
        {
            return this.data.GetUpdateItems(peerKnowledge, ref newKnowledge);
        }

        /// <summary>
        /// Pruning first means the knowledge handed to a peer is built only after expired deletions
        /// have been dropped.
        /// </summary>
        public override Knowledge GetKnowledge()
        {
            //在获得知识前进行元数据自检看文件是不是有删除的且删除事件消失
            this.MetaSelfCheck(ref this.data);
            return this.data.GetKnowledge();
        }

        public override bool IsFileInUse()
        {
            // Checks the watched path itself. If it is not an existing file, the result is false.
            string path = this._directoryPath;
            bool result = true;
            if (!File.Exists(path))
                return false;

            FileStream fileStream = null;
            try
            {
                // Opening with FileShare.None fails while another handle is open. In that case the
                // catch leaves result true.
                fileStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                result = false;
            }
            catch { }
            finally
            {
                if (fileStream != null)
                    fileStream.Close();
            }
            return result;

        }
        #endregion 重绘方法

        #region 更新文件metadata，在reaching mode下，相当于更新知识

        public override void BeginWatcher()
        {
            watcher.BeginWatcher();
        }


        public override void EndWatcher()
        {
            watcher.EndWatcher();
        }

        #endregion

        #region 文件或文件夹修改名称创建 本地元数据检查删除

        /// <summary>
        /// 检查删除文件元数据元素
        /// </summary>
        private void MetaSelfCheck(ref PELRAVELMetaDataStore metaData)
        {
            // 检查是否有删除过期的元数据文件
            var removeList = metaData.mdBase._PhysicDataStore.Where(c => c.Value.FileChangedFlage == WatcherChangeTypes.Deleted && c.Value._lastModifyTime < data.m_lastSyncTime).Select(c => c.Key).ToList();

            // Keys are collected with ToList first, so the dictionary is not changed while it is
            // being enumerated. An entry is dropped when it is flagged Deleted and its time is
            // earlier than m_lastSyncTime. All three dictionaries share the same ulong key, so one
            // key removes the entry from each of them.
            foreach (var k in removeList)
            {
                data.mdBase._PhysicDataMap.Remove(data.mdBase._PhysicDataStore[k]._itemPath.ToLowerInvariant());
                data.mdBase._PhysicDataStore.Remove(k);
                data.mdBase._MetaDataStore.Remove(k);
            }
        }

        #endregion 文件或文件夹修改名称创建 本地元数据检查删除

        #region  创建本地数据元数据表与更新

        /// <summary>
        /// 获取修改文件
        /// </summary>
        private void CreateMetaTable()
        {
            //获取文件夹下所有文件信息
            ReadDirectoryInfo(_directoryPath);

            // Every scanned file becomes a Created entry with its relative path and last write
            // time, and the table is then written to disk once.
            foreach (var path in this.files)
            {
                if (path == null) continue;
                PhysicDataEntry pde = new PhysicDataEntry(GetRelativePath(path), WatcherChangeTypes.Created, new FileInfo(path).LastWriteTime);
                this.data.CreateItem(pde);
            }
            this.data.mdBase.WriteStoreToFile(_metadataStorePath, watchType.ToString());

        }

        /// <summary>
        /// 获取对应目录文件字典
        /// </summary>
        /// <param name="directoryPath"></param>
        private void ReadDirectoryInfo(string directoryPath)
        {
            GetFiles(directoryPath);
            foreach (string path in this.files)
            {
                FileInfo fi = new FileInfo(path);
                // Keys are relative to the watched root, which is the form stored entries use.
                this.directoryInfoDic.Add(this.GetRelativePath(path), fi.LastWriteTime);

            }

        }

        /// <summary>
        /// 获取文件
        /// </summary>
        /// <param name="directoryPath"></param>
        private void GetFiles(string directoryPath)
        {
            if (Directory.Exists(directoryPath))
            {
                try
                {
                    // Skips every file whose name ends in MetaData, so the store's own file is
                    // never synced, and skips hidden files.
                    foreach (string path in Directory.GetFiles(directoryPath, "*.*", SearchOption.AllDirectories))
                    {
                        FileAttributes attributes = new FileInfo(path).Attributes;

                        //过滤掉元数据文件与隐藏文件
                        if (!path.EndsWith("MetaData") && (attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                        {

                            files.Add(path);
                        }
                    }
                }
                catch (Exception)
                {
                    // One failure anywhere in the recursive listing, such as a folder that cannot
                    // be read, throws away the partial list. The walk then starts again with
                    // TraverseFolders, which skips only the folders and files that fail.
                    files.Clear();
                    TraverseFolders(directoryPath);
                }
            }
        }

        /// <summary>
        /// 遍历文件夹
        /// </summary>
        /// <param name="root"></param>
        public void TraverseFolders(string root)
        {
            if (!Directory.Exists(root))
                return;
            // Uses an explicit stack instead of recursion. Subfolders are pushed in the order they
            // are listed, so they are visited in reverse order.
            Stack<string> directoryStack = new Stack<string>();
            directoryStack.Push(root);
            while (directoryStack.Count > 0)
            {
                string name = directoryStack.Pop();
                string[] dirNames;
               
                try
                {
                    // If a folder cannot be listed, both its files and its subfolders are skipped.
                    dirNames = Directory.GetDirectories(name);
                }
                catch (System.Exception)
                {
                    continue;
                }

                string[] fileNames = null;
                try
                {
                    fileNames = Directory.GetFiles(name);
                }
                catch (System.Exception)
                {
                    
                    continue;
                }
                foreach (string file in fileNames)
                {
                    try
                    {
                        // An error on one file skips only that file.
                        FileAttributes attributes = new FileInfo(file).Attributes;
                        if (!file.EndsWith("MetaData") && (attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                        {
                            files.Add(file);
                        }
                    }
                    catch (System.Exception)
                    {
                        continue;
                    }
                }

                foreach (string dir in dirNames)
                {
                    directoryStack.Push(dir);
                }
            }
        }
        #endregion 创建本地数据元数据表与更新

        #region hashcode 与 GetRelativePath

        /// <summary>
        /// 获取文件的Hash值
        /// </summary>
        /// <param name="fi"></param>
        /// <returns></returns>
        private int GetHashCode(FileInfo fi)
        {
            // Built from the file name and the write time. string.GetHashCode is randomized per
            // process on .NET Core, so the value is not stable across runs.
            string name = string.Format("{0}{1}", fi.Name, fi.LastWriteTime);
            return name.GetHashCode();
        }

        /// <summary>
        /// 得到相对路径
        /// </summary>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        private string GetRelativePath(string fullPath)
        {
            // Removes the root plus one separator. Example: the root "C:\Data\" is trimmed to
            // "C:\Data" (7 characters), so 8 characters are cut and "C:\Data\a\b.txt" becomes
            // "a\b.txt". fullPath must start with the root.
            return fullPath.Remove(0, this._directoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1);
        }

        /// <summary>
        /// 判断相对路径是否位于监视路径之内
        /// </summary>
        /// <param name="itemPath"></param>
        /// <returns></returns>
        private bool IsWithinDirectory(string itemPath)
        {
            try
            {
                // Both paths are made absolute and trimmed of trailing separators. An empty root
                // stands for the current directory, and a null item path resolves to the root
                // itself, which counts as inside.
                string root = Path.GetFullPath(string.IsNullOrEmpty(this._directoryPath) ? "." : this._directoryPath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string fullPath = Path.GetFullPath(Path.Combine(string.IsNullOrEmpty(this._directoryPath) ? "." : this._directoryPath, itemPath ?? string.Empty))
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Adding the separator stops "C:\Data2" from matching the root "C:\Data". The
                // comparison ignores case. A rooted item path replaces the root in Path.Combine,
                // so it passes only if it really lies under the root. Invalid paths throw and
                // return false.
                return fullPath.Equals(root, StringComparison.OrdinalIgnoreCase)
                    || fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion hashcode 与 GetRelativePath
    }
}
