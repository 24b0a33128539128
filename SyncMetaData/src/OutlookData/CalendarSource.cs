/*
 * Keeps a metadata store of the default Outlook calendar's appointments, keyed by EntryID with
 * each item's last-modification time, and trades appointments with peers as encrypted .vcs files.
 * The constructor creates the metadata, transfer and temp folders under the common documents
 * folder, then either builds the store from Outlook or reconciles a saved store against Outlook.
 * GetKnowledge reconciles again before returning the store's knowledge. GetUpdateItems empties the
 * temp and transfer folders and lists updates, which the background worker then exports into the
 * transfer folder. UpdateMetadata applies one incoming entry by importing, replacing or deleting
 * an Outlook item and rewriting the store file.
 */
using Microsoft.Office.Interop.Outlook;
using SyncMetaData.Metadata;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace SyncMetaData.OutlookData
{
    /// <summary>
    /// 源数据库类
    /// </summary>
    public class CalendarSource : DataBase
    {
        private MAPIFolder outlookFolder;
        /// <summary>
        /// Holds .vcs files in clear form: written here before encryption on export, and decrypted
        /// here before import.
        /// </summary>
        private string _tempCalendarPath { set; get; }
        /// <summary>
        /// Holds the encrypted .vcs files, each named by an EntryID, that go to or come from peers.
        /// </summary>
        private string _calendarFTPPath { set; get; }
        /// <summary>
        /// Per-group folder where the store file, named storeName plus ".MetaData", is read and
        /// written.
        /// </summary>
        private string _metadataStorePath { set; get; }

        /// <summary>
        /// Base name of the store file, so CheckMetadata looks for Calendar.MetaData in
        /// _metadataStorePath.
        /// </summary>
        private string storeName = "Calendar";
        private List<string> Id = new List<string>();
        /// <summary>
        /// Taken only by GetUpdateItems, so two calls cannot delete and recreate the folders at the
        /// same time.
        /// </summary>
        private object thisLock = new object();

        /// <summary>
        /// 输出更新信息
        /// </summary>
        public UpdateInfo info;
        /// <summary>
        /// Runs localUpdateDataColl with the list from GetUpdateItems as its argument; it is
        /// created here but not started.
        /// </summary>
        public BackgroundWorker localUpdateDataCollWorker;
        Thread checkMetaThread;

        /// <summary>
        /// The steps run in order: data and its sync times are set first, because CheckMetadata
        /// fills data and MetaSelfCheck reads m_lastSyncTime; the folders exist before
        /// CheckMetadata writes the store file into one of them.
        /// </summary>
        public CalendarSource(string groupName, WatcherType watcherType, int deviceId, DateTime lastSyncTime,DateTime lastSyncTimeMax)
        { 
            //设置敞口资源
            Microsoft.Office.Interop.Outlook.Application outlookApp = new Microsoft.Office.Interop.Outlook.Application();
            NameSpace outlookNs = outlookApp.GetNamespace("MAPI");
            //根据类型选择Folder
            MAPIFolder outlookDefaultFo = outlookNs.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderCalendar);
            //对data进行赋值
            data = new PELRAVELMetaDataStore();
            data._deviceShortID = deviceId;
            data.m_lastSyncTime = lastSyncTime;
            data.m_lastSyncTimeMax = lastSyncTimeMax;
            watchType = watcherType;
            // For a group named "Home" this gives CommonDocuments\PELRAVEL\DataSync\MetaData\Home,
            // so each group keeps its own store.
            _metadataStorePath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"PELRAVEL\DataSync\MetaData", groupName);
            if (!Directory.Exists(_metadataStorePath))
            {
                Directory.CreateDirectory(_metadataStorePath);
            }
            _calendarFTPPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"PELRAVEL\DataSync\Calendar");
            if (!Directory.Exists(_calendarFTPPath))
            {
                Directory.CreateDirectory(_calendarFTPPath);
            }
            _tempCalendarPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"PELRAVEL\DataSync\TempCalendar");
            if (!Directory.Exists(_tempCalendarPath))
            {
                Directory.CreateDirectory(_tempCalendarPath);
            }
            outlookFolder = outlookDefaultFo;
            // The transfer folder's watcher, never started: the sync marks its files through it as
            // on every other data source.
            watcher = new Watcher(_calendarFTPPath, data, _metadataStorePath, watcherType);
            //初始化metadata文件
            CheckMetadata();

            localUpdateDataCollWorker = new BackgroundWorker();
            localUpdateDataCollWorker.DoWork += localUpdateDataColl;
            localUpdateDataCollWorker.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// 重载GetUpdateItems方法
        /// </summary>
        /// <param name="peerKnowledge"></param>
        /// <returns></returns>
        public override ObservableCollection<MergeDataEntry> GetUpdateItems(Knowledge peerKnowledge)
        {
            // Error state is cleared on every call, so isError only reports this call's folder
            // reset.
            isError = false;
            errorMessage = string.Empty;
            lock (thisLock)
            {
                try
                {
                    // Both folders are deleted with their contents and recreated, so only the .vcs
                    // files exported for this round are left in them.
                    if (Directory.Exists(_tempCalendarPath))
                    {
                        Directory.Delete(_tempCalendarPath, true);
                        Directory.CreateDirectory(_tempCalendarPath);
                    }
                    else
                    {
                        Directory.CreateDirectory(_tempCalendarPath);
                    }
                    if (Directory.Exists(_calendarFTPPath))
                    {
                        Directory.Delete(_calendarFTPPath, true);
                        Directory.CreateDirectory(_calendarFTPPath);
                    }
                    else
                    {
                        Directory.CreateDirectory(_calendarFTPPath);
                    }
                }
                catch (System.Exception )
                {
                    // A failed reset only sets the error fields; the update list is still returned
                    // below.
                    isError = true;
                    errorID = 98;
                    errorMessage = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.CalendarColFail);
                    Console.WriteLine("Calendar folder delete Fail !");
                }
            }
            return data.GetUpdateItems(peerKnowledge);
        }

        /// <summary>
        /// 保存内容到VCS文件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void localUpdateDataColl(object sender, DoWorkEventArgs e)
        {
            // The argument is the list returned by GetUpdateItems; entries are matched to
            // appointments by itemPath, which holds the EntryID.
            ObservableCollection<MergeDataEntry> updateInfo = e.Argument as ObservableCollection<MergeDataEntry>;
            int index = 0;
            // Used for progress: with 3 entries, the second match reports 2 * 100 / 3 = 66 %. An
            // empty list never reaches the division, since nothing can match.
            int sum = updateInfo.Count;
            // Tells the completion handler which data source finished.
            e.Result = WatcherType.Calendar;
            try
            {
                //设置敞口资源
                Microsoft.Office.Interop.Outlook.Application outlookApp = new Microsoft.Office.Interop.Outlook.Application();
                NameSpace outlookNs = outlookApp.GetNamespace("MAPI");
                //根据类型选择Folder
                MAPIFolder outlookDefaultFo = outlookNs.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderCalendar);
                outlookFolder = outlookDefaultFo;
                // Every appointment is compared with every entry, so the work grows as
                // appointments times entries. An entry with no matching appointment gets no detail
                // text and no file.
                foreach (AppointmentItem appointment in outlookDefaultFo.Items)
                {
                    foreach (MergeDataEntry entry in updateInfo)
                    {
                        if (entry.itemPath == appointment.EntryID)
                        {
                            // A matched entry is saved and encrypted below whatever its flag; only
                            // the detail text differs.
                            if (entry.FileChangedFlage == WatcherChangeTypes.Deleted)
                            {
                                entry.detail = "Item deleted!";//将要用于显示在界面的信息字符串
                            }
                            else
                            {
                                // Detail for the user interface is subject, start and end, each
                                // followed by a line break.
                                entry.detail = appointment.Subject + Environment.NewLine + appointment.StartInStartTimeZone.ToString() + Environment.NewLine + appointment.EndInEndTimeZone.ToString() + Environment.NewLine;   
                            }
                            // Counts matched entries only, so progress reaches 100 % only when
                            // every entry found its appointment.
                            index++;
                            if (info != null)
                            {
                                info("Calendar " + (index * 100 / sum).ToString() + " %");
                            }
                            // Saved in vCalendar form as EntryID.vcs in the temp folder, then
                            // encrypted under the same name into the transfer folder; a peer's
                            // UpdateMetadata builds the same name from itemPath.
                            appointment.SaveAs(_tempCalendarPath + @"\" + appointment.EntryID + ".vcs", OlSaveAsType.olVCal);
                            SyncNetWork.SymmetricMethod.EncryptData(_tempCalendarPath + @"\" + appointment.EntryID + ".vcs", _calendarFTPPath + @"\" + appointment.EntryID + ".vcs");
                        }
                        // Checked after each entry comparison, so cancellation stops within the
                        // inner loop and leaves any files already written.
                        if (localUpdateDataCollWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }
                    }
                }
            }
            catch 
            {
                // Any failure, from Outlook or from encryption, ends the whole export and marks
                // the run cancelled.
                isError = true;
                errorID = 98;
                errorMessage = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.CalendarColFail);
                Console.WriteLine("Calendar SaveAs Fail !");
                e.Cancel = true;
            }
        }
        
        /// <summary>
        /// 重载GetUpdateItems方法
        /// </summary>
        /// <param name="peerKnowledge"></param>
        /// <param name="newKnowledge"></param>
        /// <returns></returns>
        public override ObservableCollection<MergeDataEntry> GetUpdateItems(Knowledge peerKnowledge,ref Knowledge newKnowledge)
        {
            return data.GetUpdateItems(peerKnowledge, ref newKnowledge);
        }

        /// <summary>
        /// 获取这个数据源实例的当前知识信息
        /// </summary>
        /// <returns></returns>
        public override Knowledge GetKnowledge()
        {
            // Reconciles the store with Outlook first, so the returned knowledge includes edits
            // made since the last call; this also rewrites the store file.
            ASyncUpdate();
            return data.GetKnowledge();
        }

        /// <summary>
        /// 这个数据模块是否有正在增使用的物理文件 
        /// </summary>
        /// <returns></returns>
        public override bool IsFileInUse()
        {
            // Always false: appointments are read through Outlook, not from files this class holds
            // open.
            return false;
        }

        /// <summary>
        /// 更新元数据
        /// </summary>
        /// <param name="mergeData"></param>
        public override void UpdateMetadata(MergeDataEntry mergeData)
        {
            // Error state is reset per entry, so after a batch it reflects only the last entry
            // applied.
            isError = false;
            errorMessage = string.Empty;
            // Both names come from the peer's itemPath: itemPath "X" gives TempCalendar\X.vcs and
            // Calendar\X.vcs.
            string path=Path.Combine(_tempCalendarPath,mergeData.itemPath+".vcs");
            string ftpPath = Path.Combine(_calendarFTPPath, mergeData.itemPath + ".vcs");
            // Entries from other devices change Outlook; entries carrying this device's own ID
            // only advance the sync tick.
            if (mergeData.deviceShortID!=data._deviceShortID)
            {
                //查找是否存在
                Dictionary<ulong, MetaItemEntry> metaStore = data.mdBase._MetaDataStore;
                // Items are matched across devices by guid, since EntryIDs differ per device; if
                // several share the guid, the first key is used.
                var metaKeyList = metaStore.Where(ID => ID.Value._guid == mergeData.guid).Select(ID => ID.Key);
                if (metaKeyList.Count() != 0)
                {
                    ulong id = metaKeyList.ElementAt(0);

                    // The local EntryID of the matched item, used to find it in Outlook, not the
                    // peer's itemPath.
                    string itemPath = data.mdBase._PhysicDataStore[id]._itemPath;

                    // Both paths must resolve inside their folders, so an itemPath containing ..\
                    // cannot reach files elsewhere. A Changed entry whose file is missing falls to
                    // ImportAppointment below, which then does nothing.
                    if (mergeData.FileChangedFlage == WatcherChangeTypes.Changed && File.Exists(ftpPath) && IsInsideFolder(_calendarFTPPath, ftpPath) && IsInsideFolder(_tempCalendarPath, path))
                    {
                        try
                        {
                            Microsoft.Office.Interop.Outlook.Application outlookApp = new Microsoft.Office.Interop.Outlook.Application();
                            NameSpace outlookNs = outlookApp.GetNamespace("MAPI");
                            //根据类型选择Folder
                            MAPIFolder outlookDefaultFo = outlookNs.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderCalendar);
                            outlookFolder = outlookDefaultFo;
                            // A change is applied as reimport plus delete. The reimported item
                            // gets a new EntryID, so the old metadata is removed and a new entry
                            // is written with importedItem.EntryID. The old item is deleted only after
                            // the import, so a failed import keeps it.
                            AppointmentItem localItem = (AppointmentItem)outlookDefaultFo.Application.Session.GetItemFromID(itemPath, outlookDefaultFo.StoreID);
                            SyncNetWork.SymmetricMethod.DecryptData(ftpPath, path);
                            AppointmentItem importedItem = outlookDefaultFo.Application.Session.OpenSharedItem(path) as AppointmentItem;
                            importedItem.Save();
                            localItem.Delete();
                            data.mdBase._MetaDataStore.Remove(id);
                            data.mdBase._PhysicDataStore.Remove(id);
                            MergeDataEntry localEntry = new MergeDataEntry(mergeData.guid, mergeData.replicaTickes, mergeData.replicaId, mergeData.createTickes, mergeData.createId, importedItem.EntryID, mergeData.FileChangedFlage, importedItem.LastModificationTime, mergeData.deviceShortID);
                            data.OutlookUpdate(localEntry);
                            data.mdBase.WriteStoreToFile(_metadataStorePath, storeName);
                        }
                        catch (System.Exception ex)
                        {
                            isError = true;
                            errorID = 98;
                            errorMessage = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.CalendarColFail);
                            Console.WriteLine(ex.StackTrace);
                        }
                        // The store file is written only when every step above succeeded; on
                        // failure nothing is saved.
                        return;
                    }
                    else if (mergeData.FileChangedFlage == WatcherChangeTypes.Deleted)
                    {
                        try
                        {
                            Thread.Sleep(100);
                            //设置敞口资源
                            Microsoft.Office.Interop.Outlook.Application outlookApp = new Microsoft.Office.Interop.Outlook.Application();
                            NameSpace outlookNs = outlookApp.GetNamespace("MAPI");
                            //根据类型选择Folder
                            MAPIFolder outlookDefaultFo = outlookNs.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderCalendar);
                            outlookFolder = outlookDefaultFo;
                            // The item is found by the stored local EntryID; if it is already gone
                            // the call fails and the error fields are set.
                            AppointmentItem localItem = (AppointmentItem)outlookDefaultFo.Application.Session.GetItemFromID(itemPath, outlookDefaultFo.StoreID);
                            localItem.Delete();
                            // The Deleted entry keeps the local itemPath, so the next ASyncUpdate
                            // finds it missing from Outlook, sees the Deleted flag and leaves it
                            // alone.
                            MergeDataEntry localEntry = new MergeDataEntry(mergeData.guid, mergeData.replicaTickes, mergeData.replicaId, mergeData.createTickes, mergeData.createId, itemPath, mergeData.FileChangedFlage, DateTime.Now, mergeData.deviceShortID);
                            data.OutlookUpdate(localEntry);
                            data.mdBase.WriteStoreToFile(_metadataStorePath, storeName);
                        }
                        catch (System.Exception ex)
                        {
                            isError = true;
                            errorID = 98;
                            errorMessage = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.CalendarColFail);
                            Console.WriteLine(ex.StackTrace);
                        }
                        return;
                    }
                    else
                    {
                        // A known item with a flag other than Changed or Deleted is imported as a
                        // new Outlook item; the existing local item is not removed.
                        ImportAppointment(ftpPath, path, mergeData);
                    }
                }
                else
                {
                    // An unknown guid means a new item for this device, imported from its .vcs
                    // file.
                    ImportAppointment(ftpPath, path, mergeData);
                }
            }
            else
            {
                // This device's own entry: only the last synced tick moves on, so a later local
                // delete is kept and sent to the peers.
                data.UpdateLastSyncMaxTick(mergeData.replicaTickes);
                data.mdBase.WriteStoreToFile(_metadataStorePath, storeName);
            }
        }

        /// <summary>
        /// No watcher is started; calendar changes are found instead by ASyncUpdate during
        /// construction and GetKnowledge.
        /// </summary>
        public override void BeginWatcher()
        {

        }

        public override void EndWatcher()
        {

        }

        /// <summary>
        /// Both paths are made full and the folder gets exactly one trailing separator, so C:\Cal
        /// matches C:\Cal\a.vcs but not C:\Calendar2\a.vcs. Paths that cannot be resolved give
        /// false.
        /// </summary>
        private static bool IsInsideFolder(string folder, string filePath)
        {
            try
            {
                string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(filePath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// path is the encrypted file in the transfer folder, tempPath the clear file it is
        /// decrypted into. If the file is missing or outside its folder, nothing happens and no
        /// error is set.
        /// </summary>
        private void ImportAppointment(string path,string tempPath,MergeDataEntry oldMergeData)
        {          
            if (File.Exists(path) && IsInsideFolder(_calendarFTPPath, path) && IsInsideFolder(_tempCalendarPath, tempPath))
            {
                try
                {
                    Thread.Sleep(100);
                    //设置敞口资源
                    Microsoft.Office.Interop.Outlook.Application outlookApp = new Microsoft.Office.Interop.Outlook.Application();
                    NameSpace outlookNs = outlookApp.GetNamespace("MAPI");
                    //根据类型选择Folder
                    MAPIFolder outlookDefaultFo = outlookNs.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderCalendar);
                    outlookFolder = outlookDefaultFo;
                    SyncNetWork.SymmetricMethod.DecryptData(path, tempPath);
                    AppointmentItem importedItem = outlookDefaultFo.Application.Session.OpenSharedItem(tempPath) as AppointmentItem;
                    importedItem.Save();
                    // The new entry keeps the peer's guid and ticks but takes the new item's
                    // EntryID and modification time, so later reconciliation sees it as unchanged.
                    MergeDataEntry localEntry = new MergeDataEntry(oldMergeData.guid, oldMergeData.replicaTickes, oldMergeData.replicaId, oldMergeData.createTickes, oldMergeData.createId, importedItem.EntryID, oldMergeData.FileChangedFlage, importedItem.LastModificationTime, oldMergeData.deviceShortID);
                    data.OutlookUpdate(localEntry);
                    data.mdBase.WriteStoreToFile(_metadataStorePath, storeName);
                }
                catch (System.Exception)
                {
                    isError = true;
                    errorID = 98;
                    errorMessage = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.CalendarColFail);
                    Console.WriteLine("outlook版本过低,无法完成同步!");
                }
            }            
        }

        /// <summary>
        /// Drops entries marked Deleted whose time is before data.m_lastSyncTime, from both stores:
        /// deleted at 9:00 with last sync at 10:00 is removed, deleted at 11:00 is kept.
        /// </summary>
        private void MetaSelfCheck(ref PELRAVELMetaDataStore metaData)
        {
            // The keys are copied to a list first, so the removals below do not change the
            // dictionary while it is being read.
            List<ulong> key = metaData.mdBase._PhysicDataStore.Where(c => c.Value.FileChangedFlage == WatcherChangeTypes.Deleted && c.Value._lastModifyTime < data.m_lastSyncTime).Select(c =>c.Key).ToList();
            foreach (ulong ID in key)
            {
                metaData.mdBase._PhysicDataStore.Remove(ID);
                metaData.mdBase._MetaDataStore.Remove(ID);
            }
        }

        /// <summary>
        /// A saved store file means reconcile it with Outlook; no file means build a new store from
        /// every appointment.
        /// </summary>
        private void CheckMetadata()
        {
                 string storePath = _metadataStorePath + "\\" + storeName + ".MetaData";
                 if (File.Exists(storePath))
                 {
                     ASyncUpdate();
                 }
                 else
                 {
                     CreateMetaTable();
                 }
        }

        /// <summary>
        /// Registers every appointment as Created with its modification time, then writes the store
        /// file.
        /// </summary>
        private void CreateMetaTable()
        {
            Thread.Sleep(100);
            //设置敞口资源
            Microsoft.Office.Interop.Outlook.Application outlookApp = new Microsoft.Office.Interop.Outlook.Application();
            NameSpace outlookNs = outlookApp.GetNamespace("MAPI");
            //根据类型选择Folder
            MAPIFolder outlookDefaultFo = outlookNs.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderCalendar);
            outlookFolder = outlookDefaultFo;
            foreach (AppointmentItem appointment in outlookDefaultFo.Items)
            {                
                if (appointment != null)
                {
                    PhysicDataEntry p = new PhysicDataEntry(appointment.EntryID, WatcherChangeTypes.Created, appointment.LastModificationTime);
                    data.CreateItem(p);
                }
            }
                // Written even when the calendar is empty, so the store file then exists and later
                // runs take the reconcile path.
                data.mdBase.WriteStoreToFile(_metadataStorePath, storeName);
        }

        /// <summary>
        /// Diffs the saved store against Outlook by EntryID and modification time, records the
        /// differences in data, and writes the store back.
        /// </summary>
        private void ASyncUpdate()
        {
            Dictionary<string, DateTime> storedItems = new Dictionary<string, DateTime>();
            Dictionary<string, DateTime> outlookAppointments = new Dictionary<string, DateTime>();
            try
            {
            // Replaces data.mdBase with the saved store; if reading fails, the store is rebuilt
            // from Outlook and no diff is done.
            data.mdBase = MetaDataBase.ReadStoreFromFile(_metadataStorePath, storeName);
            }
            catch 
            {
                Console.WriteLine("MetaData corrupted ! Here creates new MetaData !");
                if (Directory.Exists(_metadataStorePath + "\\" + storeName + ".MetaData"))
                {
                    Directory.Delete(_metadataStorePath + "\\" + storeName + ".MetaData", true);
                }
                CreateMetaTable();
                return;
            }
            //判断是否删除了碎片
            MetaSelfCheck(ref data); 

            // Keyed by itemPath, so two entries with the same itemPath would make Add throw.
            foreach (PhysicDataEntry p in data.mdBase._PhysicDataStore.Values)
            {
                storedItems.Add(p._itemPath, p._lastModifyTime);
            }
            //设置敞口资源
            Microsoft.Office.Interop.Outlook.Application outlookApp = new Microsoft.Office.Interop.Outlook.Application();
            NameSpace outlookNs = outlookApp.GetNamespace("MAPI");
            //根据类型选择Folder
            MAPIFolder outlookDefaultFo = outlookNs.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderCalendar);
            outlookFolder = outlookDefaultFo;
            foreach (AppointmentItem appointment in outlookDefaultFo.Items)
            {
                // Outlook's current view: EntryID to last modification time.
                outlookAppointments.Add(appointment.EntryID, appointment.LastModificationTime);
            }
            // Stored but gone from Outlook is Deleted. Equal times mean unchanged. Different times
            // mean Changed, with Outlook's time. Matched IDs are removed from outlookAppointments, so
            // what remains afterwards is new.
            foreach (string ID in storedItems.Keys)
            {
                if (!outlookAppointments.ContainsKey(ID))
                {
                    // An existing Deleted mark is left as is, so its original time and owner are kept.
                    if (data.mdBase._PhysicDataStore.Values.First(n => n._itemPath == ID).FileChangedFlage != WatcherChangeTypes.Deleted)
                    {
                        // The deletion time is the moment the missing item is noticed, not when it
                        // was deleted in Outlook.
                        PhysicDataEntry p = new PhysicDataEntry(ID, WatcherChangeTypes.Deleted, DateTime.Now);
                        data.Update(p);
                    }
                }
                else if (outlookAppointments[ID] == storedItems[ID])
                {
                    outlookAppointments.Remove(ID);
                }
                else
                {
                    // A changed item takes Outlook's modification time, so the next run sees equal
                    // times and leaves it alone.
                    PhysicDataEntry p = new PhysicDataEntry(ID, WatcherChangeTypes.Changed, outlookAppointments[ID]);
                    data.Update(p);
                    outlookAppointments.Remove(ID);
                }
            }
            // Only appointments no stored entry matched are left, and each is recorded as Created.
            foreach(string ID in outlookAppointments.Keys){              
                    PhysicDataEntry p = new PhysicDataEntry(ID, WatcherChangeTypes.Created, outlookAppointments[ID]);
                    data.Update(p);
            }
            // The store is written on every call, even when nothing differed.
            data.mdBase.WriteStoreToFile(_metadataStorePath, storeName);
        }
    }
}
