/*
 * Keeps the default Outlook contacts folder in step with a sync metadata store and serves it to
 * the sync as a data source. At construction, and again before each GetKnowledge, it compares the
 * contacts' EntryIDs and modification times with the stored entries, records creations, changes
 * and deletions, and writes the store to the group's metadata folder. To send changes,
 * GetUpdateItems empties the temporary and transfer folders and returns the changed entries. The
 * background worker, given those entries, exports each matching contact as a vCard and encrypts it
 * into the transfer folder, so GetUpdateItems must run before the worker. To receive changes,
 * UpdateMetadata decrypts an incoming vCard, imports it and points the entry's guid at the new
 * EntryID, or deletes the local contact. Every method that touches Outlook opens its own
 * Application and default contacts folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SyncMetaData;
using System.ComponentModel;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using System.IO;

namespace SyncMetaData.OutlookData
{
    public class ContactSource:DataBase
    {
        /// <summary>
        /// Each method that touches Outlook reassigns this to the folder it just opened, but every
        /// method works through its own local folder variable.
        /// </summary>
        private MAPIFolder outlookFolder;
        private Thread checkMetaThread;

        /// <summary>
        /// Holds plain vCards: exported contacts before encryption and decrypted incoming ones
        /// before import. GetUpdateItems empties it.
        /// </summary>
        private string _tempContactsSaveAsPath
        {
            get;
            set;
        }
        /// <summary>
        /// Transfer folder of encrypted vCards named EntryID plus ".vcf". The worker writes it,
        /// UpdateMetadata reads it, and the Watcher is built on it.
        /// </summary>
        private string _contactsFTPPath
        {
            get;
            set;
        }
        /// <summary>
        /// Per-group folder under CommonDocuments that holds Contact.MetaData. The store is
        /// rewritten here after every change.
        /// </summary>
        private string _metadataStorePath
        {
            get;
            set;
        }

        /// <summary>
        /// Optional progress callback. The worker passes it text such as "Contact 50 %" and skips
        /// it when it is null.
        /// </summary>
        public DataBase.UpdateInfo info;

        /// <summary>
        /// Runs localUpdateDataColl with the entries from GetUpdateItems as its argument and can be
        /// cancelled between entry comparisons.
        /// </summary>
        public BackgroundWorker localUpdateDataCollWorker;

        /// <summary>
        /// Stem of the store file name: CheckMetadata looks for "Contact.MetaData" in the metadata
        /// folder.
        /// </summary>
        private string storeName = "Contact";

        private List<string> Id = new List<string>();

        /// <summary>
        /// Guards only the folder wipe in GetUpdateItems; the other methods take no lock.
        /// </summary>
        private object thisLock = new Object();
        /// <summary>
        /// Order matters here: the three folders are created before CheckMetadata, because
        /// CheckMetadata writes the store into the metadata folder.
        /// </summary>
        public ContactSource(string groupName, WatcherType watcherType, int deviceId, DateTime lastSyncTime, DateTime lastSyncTimeMax)
        {
            Application appOutlook = new Application();
            NameSpace outlookNamespace = appOutlook.GetNamespace("MAPI");
            MAPIFolder folderContacts = outlookNamespace.GetDefaultFolder(OlDefaultFolders.olFolderContacts);

            data = new Metadata.PELRAVELMetaDataStore();
            data._deviceShortID = deviceId;
            data.m_lastSyncTime = lastSyncTime;
            data.m_lastSyncTimeMax = lastSyncTimeMax;
            this.watchType = watcherType;

            _metadataStorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"PELRAVEL\DataSync\MetaData", groupName);
            if (!Directory.Exists(_metadataStorePath))
            {
                Directory.CreateDirectory(_metadataStorePath);
            }

            _tempContactsSaveAsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"PELRAVEL\DataSync\TempContact");
            if (!Directory.Exists(_tempContactsSaveAsPath))
            {
                Directory.CreateDirectory(_tempContactsSaveAsPath);
            }
            _contactsFTPPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"PELRAVEL\DataSync\Contact");
            if (!Directory.Exists(_contactsFTPPath))
            {
                Directory.CreateDirectory(_contactsFTPPath);
            }

            this.outlookFolder = folderContacts;
            // The transfer folder's watcher, never started: the sync marks its files through it as
            // on every other data source.
            watcher = new Watcher(_contactsFTPPath, data, _metadataStorePath, watcherType);

            // Runs synchronously, so building a ContactSource opens Outlook and scans every
            // contact, or builds a new store, before the worker is wired.
            CheckMetadata();

            localUpdateDataCollWorker = new BackgroundWorker();
            localUpdateDataCollWorker.DoWork += new DoWorkEventHandler(localUpdateDataColl);
            localUpdateDataCollWorker.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// Imports one received vCard as a new Outlook contact and records it under the sender's
        /// guid. It does nothing when no file arrived at path.
        /// </summary>
        private void ImportContacts(string path, string tempPath, Metadata.MergeDataEntry oldMergeData)
        {
            if (File.Exists(path))
            {
                try
                {
                    Thread.Sleep(100);

                    Application appOutlook = new Application();//Outlook应用程序
                    NameSpace outlookNamespace = appOutlook.GetNamespace("MAPI");
                    MAPIFolder folderContacts = outlookNamespace.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
                    this.outlookFolder = folderContacts;

                    // Decrypts into the temporary folder, because OpenSharedItem needs the plain
                    // vCard.
                    SyncNetWork.SymmetricMethod.DecryptData(path, tempPath);

                    // A file that does not open as a ContactItem gives null, so Save throws and
                    // the catch below reports it.
                    ContactItem contact = folderContacts.Application.Session.OpenSharedItem(tempPath) as ContactItem;
                    contact.Save();

                    // Keeps the sender's guid, ticks and ids, but swaps in the EntryID and
                    // modification time of the item Outlook just saved. The guid then points at
                    // the local copy.
                    Metadata.MergeDataEntry mergeData = new Metadata.MergeDataEntry(oldMergeData.guid, oldMergeData.replicaTickes, oldMergeData.replicaId, oldMergeData.createTickes, oldMergeData.createId, contact.EntryID, oldMergeData.FileChangedFlage, contact.LastModificationTime, oldMergeData.deviceShortID);

                    this.data.OutlookUpdate(mergeData);

                    // Written after each import, so the store on disk matches Outlook even if
                    // later entries fail.
                    data.mdBase.WriteStoreToFile(_metadataStorePath, this.storeName);
                   
                }
                catch (System.Exception ex)
                {
                    // Failures are only logged and flagged through isError, errorID 97 and a
                    // translated message; the caller must check isError.
                    this.isError = true;
                    this.errorID = 97;
                    this.errorMessage = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ContactColFail);

                    Console.WriteLine(ex.StackTrace);
                }

            }
        }

        /// <summary>
        /// Empties both working folders and returns this store's changes the peer lacks. The worker
        /// then fills the transfer folder from those entries.
        /// </summary>
        public override ObservableCollection<Metadata.MergeDataEntry> GetUpdateItems(Metadata.Knowledge peerKnowledge)
        {
            this.isError = false;
            this.errorMessage = string.Empty;

            lock (thisLock)
            {
                Console.WriteLine("GetUpdateItems 当前的线程ID为：{0}", Thread.CurrentThread.ManagedThreadId.ToString());

                try
                {
                    // Deleting recursively and recreating removes every file left from the
                    // previous round, so only this round's exports are sent.
                    if (Directory.Exists(this._tempContactsSaveAsPath))
                    {
                        Directory.Delete(this._tempContactsSaveAsPath, true);
                        Directory.CreateDirectory(this._tempContactsSaveAsPath);
                    }
                    else
                    {
                        Directory.CreateDirectory(this._tempContactsSaveAsPath);
                    }

                    if (Directory.Exists(this._contactsFTPPath))
                    {
                        Directory.Delete(this._contactsFTPPath, true);
                        Directory.CreateDirectory(this._contactsFTPPath);
                    }
                    else
                    {
                        Directory.CreateDirectory(this._contactsFTPPath);
                    }

                }
                catch (System.Exception)
                {
                    this.isError = true;
                    this.errorID = 97;
                    this.errorMessage = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ContactColFail);

                    Console.WriteLine("Contact folder delete Fail !");
                }
                               
            }

            // Runs outside the lock and even when the wipe failed; the caller sees that failure
            // only through isError.
            return data.GetUpdateItems(peerKnowledge);
        }

        /// <summary>
        /// Exports each returned entry whose itemPath matches the EntryID of a contact still in
        /// Outlook, and fills in its detail text for display. Entries whose contact is gone match
        /// nothing and get no file.
        /// </summary>
        public void localUpdateDataColl(object sender, DoWorkEventArgs e)
        {
            // A null or wrong-typed argument makes the Count below throw outside the try, so the
            // worker completes with an error rather than a cancellation.
            ObservableCollection<Metadata.MergeDataEntry> oldItems = e.Argument as ObservableCollection<Metadata.MergeDataEntry>;

            int current = 0;
            int totalCount = oldItems.Count;
            // Tells the completion handler which data source finished.
            e.Result = WatcherType.Contact;
            try
            {
               
                Application appOutlook = new Application();//Outlook应用程序
                NameSpace outlookNamespace = appOutlook.GetNamespace("MAPI");
                MAPIFolder folderContacts = outlookNamespace.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
                this.outlookFolder = folderContacts;

                foreach (var item in folderContacts.Items)
                {
                    
                    if (item is Microsoft.Office.Interop.Outlook.ContactItem)
                    {
                        Microsoft.Office.Interop.Outlook.ContactItem contactItem = item as Microsoft.Office.Interop.Outlook.ContactItem;

                        foreach (Metadata.MergeDataEntry oldItem in oldItems)
                        {
                            // Each contact is compared with every entry, so the work grows with
                            // contacts times entries. An itemPath listed twice is exported and
                            // counted twice.
                            if (oldItem.itemPath == contactItem.EntryID)
                            {
                                if (oldItem.FileChangedFlage == WatcherChangeTypes.Deleted)
                                {
                                    oldItem.detail = "Item deleted!";
                                }
                                else
                                {
                                    oldItem.detail = contactItem.FileAs;
                                }
                                
                                
                                current++;
                                if (info != null)
                                {
                                    // Integer percent of matched entries: for example, 3 of 4
                                    // gives 3*100/4 = 75. Entries without a contact are never
                                    // counted, so the value may stop below 100. Division only
                                    // happens after a match, so an empty list never divides by
                                    // zero.
                                    info.Invoke("Contact " + (current * 100 / totalCount).ToString() + " %");
                                }
                                
                                // The plain vCard goes to the temporary folder, and only its
                                // encrypted copy with the same name is put in the transfer folder.
                                contactItem.SaveAs(this._tempContactsSaveAsPath + "\\" + contactItem.EntryID + ".vcf", OlSaveAsType.olVCard);
                                SyncNetWork.SymmetricMethod.EncryptData(this._tempContactsSaveAsPath + "\\" + contactItem.EntryID + ".vcf", this._contactsFTPPath + "\\" + contactItem.EntryID + ".vcf");

                            }
                            // Checked after every entry comparison, so cancelling stops within one
                            // comparison.
                            if (localUpdateDataCollWorker.CancellationPending)
                            {
                                e.Cancel = true;
                                return;
                            }
                        }
                        
                    }
                   
                }

            }
            catch 
            {
                this.isError = true;
                this.errorID = 97;
                this.errorMessage = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ContactColFail);

                Console.WriteLine("Contact SaveAs Fail !");

                // Any failure is reported as a cancellation, with the error fields set above.
                e.Cancel = true;
            }
        }

        public override ObservableCollection<Metadata.MergeDataEntry> GetUpdateItems(Metadata.Knowledge peerKnowledge, ref Metadata.Knowledge newKnowledge)
        {
            return data.GetUpdateItems(peerKnowledge, ref newKnowledge);
        }

        public override Metadata.Knowledge GetKnowledge()
        {
            // Rescans Outlook first, so the knowledge reflects contacts changed since the last
            // scan.
            ASyncUpdate();

            return data.GetKnowledge();
        }

        public override bool IsFileInUse()
        {
            // Outlook items are not files, so this source never reports a file in use.
            return false;
        }

        /// <summary>
        /// Applies one incoming change from another device. An entry whose device id equals this
        /// device's only records the last synced tick.
        /// </summary>
        public override void UpdateMetadata(Metadata.MergeDataEntry mergeData)
        {
            this.isError = false;
            this.errorMessage = string.Empty;

            // itemPath comes from the peer and becomes part of a file name in both folders.
            string tempPath = Path.Combine(this._tempContactsSaveAsPath, mergeData.itemPath + ".vcf");
            string destinationPath = Path.Combine(this._contactsFTPPath, mergeData.itemPath + ".vcf");

            // Rejects any name that resolves outside its folder. For example, "..\x" turns the
            // destination into DataSync\x.vcf, which is outside the Contact folder.
            if (!IsInsideFolder(this._tempContactsSaveAsPath, tempPath) || !IsInsideFolder(this._contactsFTPPath, destinationPath))
            {
                this.isError = true;
                this.errorID = 97;
                this.errorMessage = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ContactColFail);

                Console.WriteLine("Contact path rejected !");
                return;
            }

            if (mergeData.deviceShortID != data._deviceShortID)
            {
                // Finds the local store key already holding this guid, if there is one.
                var keys = data.mdBase._MetaDataStore.Where(entry => entry.Value._guid == mergeData.guid).Select(entry => entry.Key);

                if (keys.Count() != 0)
                {
                    // Only the first match is used, so a guid stored twice updates just one local
                    // item.
                    ulong id = keys.ElementAt(0);
                    // For a known guid, the physical entry's path is the local contact's EntryID.
                    string itemPath = data.mdBase._PhysicDataStore[id]._itemPath;

                    if (mergeData.FileChangedFlage == WatcherChangeTypes.Changed)
                    {
                        // A change whose encrypted file did not arrive is skipped without any
                        // error.
                        if (File.Exists(destinationPath))
                        {
                            try
                            {
                                    Application appOutlook = new Application();//Outlook应用程序

                                    NameSpace outlookNamespace = appOutlook.GetNamespace("MAPI");
                                    MAPIFolder folderContacts = outlookNamespace.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
                                    this.outlookFolder = folderContacts;

                                    // A change replaces the contact. The file is imported as a new
                                    // item, which gets a new EntryID, and only then is the old local
                                    // item deleted, so a failed import keeps it.
                                    ContactItem localDeletedItem = folderContacts.Application.Session.GetItemFromID(itemPath, folderContacts.StoreID);

                                    SyncNetWork.SymmetricMethod.DecryptData(destinationPath, tempPath);

                                    ContactItem contact = folderContacts.Application.Session.OpenSharedItem(tempPath) as ContactItem;

                                    contact.Save();

                                    localDeletedItem.Delete();

                                    // Removing the old key from both stores lets OutlookUpdate
                                    // record the guid again under the new EntryID.
                                    data.mdBase._MetaDataStore.Remove(id);
                                    data.mdBase._PhysicDataStore.Remove(id);



                                    // Records the change under the new EntryID with the sender's
                                    // ticks and ids.
                                    Metadata.MergeDataEntry updateLocalItem = new Metadata.MergeDataEntry(mergeData.guid, mergeData.replicaTickes, mergeData.replicaId, mergeData.createTickes, mergeData.createId, contact.EntryID, mergeData.FileChangedFlage, contact.LastModificationTime, mergeData.deviceShortID);

                                    data.OutlookUpdate(updateLocalItem);

                                    data.mdBase.WriteStoreToFile(_metadataStorePath, storeName);
                            }
                            catch (System.Exception ex)
                            {
                                this.isError = true;
                                this.errorID = 97;
                                this.errorMessage = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ContactColFail);

                                Console.WriteLine(ex.StackTrace);
                            }
                        }
                    }
                    else if (mergeData.FileChangedFlage == WatcherChangeTypes.Deleted)
                    {
                        try
                        {
                            Thread.Sleep(100);
                            Application appOutlook = new Application();//Outlook应用程序

                            NameSpace outlookNamespace = appOutlook.GetNamespace("MAPI");
                            MAPIFolder folderContacts = outlookNamespace.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
                            this.outlookFolder = folderContacts;

                            // Finds the local contact by its stored EntryID in the contacts
                            // folder's store and deletes it. A missing item throws and lands in
                            // the catch.
                            ContactItem localDeletedItem = folderContacts.Application.Session.GetItemFromID(itemPath, folderContacts.StoreID);

                            localDeletedItem.Delete();

                            // Keeps the old EntryID and stamps the current time, since the item no
                            // longer exists to supply one.
                            Metadata.MergeDataEntry updateLocalItem = new Metadata.MergeDataEntry(mergeData.guid, mergeData.replicaTickes, mergeData.replicaId, mergeData.createTickes, mergeData.createId, itemPath, mergeData.FileChangedFlage, DateTime.Now, mergeData.deviceShortID);

                            data.OutlookUpdate(updateLocalItem);

                            data.mdBase.WriteStoreToFile(_metadataStorePath, storeName);
                        }
                        catch (System.Exception ex)
                        {
                            this.isError = true;
                            this.errorID = 97;
                            this.errorMessage = MultiLanguage.DataProvider.GetTranslatedStr(MultiLanguage.DataProvider.QueryData.ContactColFail);

                            Console.WriteLine(ex.StackTrace);
                        }
                    }
                    else
                    {
                        // Any other flag for a known guid, such as Created, goes through
                        // ImportContacts, which adds a new contact when a file arrived.
                        ImportContacts(destinationPath, tempPath, mergeData);
                    }

                }
                else
                {
                    // An unknown guid is imported whatever its flag. ImportContacts does nothing
                    // if no file came with the entry.
                    ImportContacts(destinationPath, tempPath, mergeData);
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
        /// Left empty: local changes reach the store only through the rescan in ASyncUpdate, run at
        /// construction and in GetKnowledge.
        /// </summary>
        public override void BeginWatcher()
        {

        }
        public override void EndWatcher()
        {

        }

        private void UpdateCollectionMessage(string text)
        {
        }

        /// <summary>
        /// True when path resolves inside baseFolder, compared without regard to case.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // Trims trailing separators and adds exactly one, so a base of "...\Contact" accepts
            // "...\Contact\a.vcf" but not "...\ContactX\a.vcf".
            string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops deleted entries older than the last sync from both stores, so they are not
        /// compared or sent again.
        /// </summary>
        private void MetaSelfCheck(ref Metadata.PELRAVELMetaDataStore metaData)
        {
            // For example, with a last sync time of 10:00, an entry deleted at 09:00 is dropped
            // and one deleted at 11:00 is kept.
            var deleteItems = (from c in metaData.mdBase._PhysicDataStore where c.Value.FileChangedFlage == WatcherChangeTypes.Deleted && c.Value._lastModifyTime < data.m_lastSyncTime select c.Key).ToList();

            foreach (ulong item in deleteItems)
            {
                metaData.mdBase._PhysicDataStore.Remove(item);
                metaData.mdBase._MetaDataStore.Remove(item);
            }

        }

        /// <summary>
        /// Rescans when a store file already exists, and otherwise builds a new store from the
        /// current contacts.
        /// </summary>
        private void CheckMetadata()
        {
            string metaDataPath = _metadataStorePath + "\\" + this.storeName + ".MetaData";
            if (File.Exists(metaDataPath))
            {
                ASyncUpdate();
            }
            else
            {
                CreateMetaTable();
            }

        }

        /// <summary>
        /// Records every current contact as Created with its own modification time, then writes the
        /// store.
        /// </summary>
        private void CreateMetaTable()
        {
            Thread.Sleep(100);            

            Application appOutlook = new Application();//Outlook应用程序

            NameSpace outlookNamespace = appOutlook.GetNamespace("MAPI");
            MAPIFolder folderContacts = outlookNamespace.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
            this.outlookFolder = folderContacts;

            foreach (var item in folderContacts.Items)
            {
                if (item is Microsoft.Office.Interop.Outlook.ContactItem)
                {
                    Microsoft.Office.Interop.Outlook.ContactItem contactItem = item as Microsoft.Office.Interop.Outlook.ContactItem;

                    if (contactItem != null)
                    {
                        Metadata.PhysicDataEntry pdEntry = new Metadata.PhysicDataEntry(contactItem.EntryID, WatcherChangeTypes.Created, contactItem.LastModificationTime);

                        data.CreateItem(pdEntry);
                    }
                }
            }

            data.mdBase.WriteStoreToFile(_metadataStorePath, this.storeName);

        }

        /// <summary>
        /// Brings the store up to date with Outlook by comparing the stored EntryIDs and times with
        /// the current ones, then writes the store.
        /// </summary>
        private void ASyncUpdate()
        {
            Dictionary<string, DateTime> beforeDict = new Dictionary<string, DateTime>();
            Dictionary<string, DateTime> currentDict = new Dictionary<string, DateTime>();

            try
            {
                // If the store cannot be read, the catch rebuilds it from the current contacts
                // with CreateMetaTable and skips the comparison.
                data.mdBase = Metadata.MetaDataBase.ReadStoreFromFile(_metadataStorePath, this.storeName);
            }
            catch
            {
                Console.WriteLine("MetaData corrupted ! Here creates new MetaData !");
                if (Directory.Exists(_metadataStorePath + "\\" + this.storeName + ".MetaData"))
                {
                    Directory.Delete(_metadataStorePath + "\\" + this.storeName + ".MetaData", true);
                }
                CreateMetaTable();
                return;
            }

            // Pruning first keeps old deletions out of beforeDict, so they are not compared with
            // Outlook.
            MetaSelfCheck(ref data);

            // Stored itemPaths must be unique, because a duplicate makes Add throw outside any
            // try.
            foreach (var item in data.mdBase._PhysicDataStore.Values)
            {
                beforeDict.Add(item._itemPath, item._lastModifyTime);
            }

            Application appOutlook = new Application();//Outlook应用程序

            NameSpace outlookNamespace = appOutlook.GetNamespace("MAPI");
            MAPIFolder folderContacts = outlookNamespace.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
            this.outlookFolder = folderContacts;


            foreach (var item in folderContacts.Items)
            {
                if (item is Microsoft.Office.Interop.Outlook.ContactItem)
                {
                    Microsoft.Office.Interop.Outlook.ContactItem contactItem = item as Microsoft.Office.Interop.Outlook.ContactItem;

                    currentDict.Add(contactItem.EntryID, contactItem.LastModificationTime);
                }

            }

            // Example: stored {A:t1, B:t2, C already Deleted} and Outlook {A:t1, B:t5, D:t6} give
            // nothing for A, Changed at t5 for B, nothing for C, and Created for D in the loop
            // below.
            foreach (string i in beforeDict.Keys)
            {
                if (!currentDict.ContainsKey(i))
                {
                    // An entry already marked Deleted is skipped, so it keeps its first deletion
                    // time instead of a new one on every scan.
                    var storedFlag = data.mdBase._PhysicDataStore.Where(n => n.Value._itemPath == i).Select(n => n.Value.FileChangedFlage).ElementAt(0);
                    if (storedFlag != WatcherChangeTypes.Deleted)
                    {
                        Metadata.PhysicDataEntry pItem = new Metadata.PhysicDataEntry(i, WatcherChangeTypes.Deleted, DateTime.Now);
                        data.Update(pItem);
                    }
                }
                else if (currentDict[i] == beforeDict[i])
                {
                    // Removing matched EntryIDs leaves currentDict holding only contacts the store
                    // has never seen.
                    currentDict.Remove(i);
                }
                else
                {
                    Metadata.PhysicDataEntry pItem = new Metadata.PhysicDataEntry(i, WatcherChangeTypes.Changed, currentDict[i]);
                    data.Update(pItem);
                    currentDict.Remove(i);
                }
            }

            // Whatever is left in currentDict is new since the last scan and is recorded as
            // Created with its Outlook time.
            foreach (string i in currentDict.Keys)
            {

                Metadata.PhysicDataEntry pItem = new Metadata.PhysicDataEntry(i, WatcherChangeTypes.Created, currentDict[i]);
                data.Update(pItem);
            }

            // Written even when nothing changed, so the store's deletion pruning is saved too.
            data.mdBase.WriteStoreToFile(_metadataStorePath, this.storeName);
        }
    }
}
