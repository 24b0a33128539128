/*
 * Keeps per-item sync metadata for a replicated set of files and works out what to exchange with
 * peers. Each item lives in three stores inside mdBase that share one ulong index: a meta entry
 * (guid, last replica and tick, creator), a physic entry (path, change flag, modify time) and a
 * lowercase-path map to that index; each add or remove in this class updates all three together.
 * Local file changes enter through CreateItem and the PhysicDataEntry overloads of Update, which
 * stamp ticks from maxTick. GetKnowledge sums up the latest tick per replica, and GetUpdateItems
 * picks the items newer than a peer's knowledge. The static GetMergeTable combines several such
 * tables and sets conflicts aside by guid or path, and the MergeDataEntry overloads of Update and
 * OutlookUpdate apply incoming entries and raise otherKnowledge.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Diagnostics;

namespace SyncMetaData.Metadata
{
    [Serializable]
    public class PELRAVELMetaDataStore
    {
        /// <summary>
        /// Holds the three item stores, CurIndex, otherKnowledge, maxTick and the last sync tick;
        /// the properties below read and write through it, so replacing mdBase replaces all of them
        /// at once.
        /// </summary>
        public MetaDataBase mdBase = new MetaDataBase();
        /// <summary>
        /// The incoming-entry methods only ever raise a replica's tick here, and GetKnowledge folds
        /// it in with the later tick winning.
        /// </summary>
        public Dictionary<Int32, DateTime> otherKnowledge { get { return mdBase.otherKnowledge; } set { mdBase.otherKnowledge = value; } }//其他设备的知识，用来确定最后同步时间
        /// <summary>
        /// Written as replicaId on every locally changed item and compared with createId when a
        /// local deletion is applied; GetKnowledge reports it at tick zero when the store is empty.
        /// </summary>
        public Int32 _deviceShortID { get; set; }
        /// <summary>
        /// Overwritten by each GetUpdateItems call with a fresh GetKnowledge result.
        /// </summary>
        private Dictionary<Int32, DateTime> localKnowledge { get; set; } //当前item的知识
        /// <summary>
        /// Only read by PrintData here.
        /// </summary>
        public DateTime m_lastSyncTime;
        /// <summary>
        /// Highest replica tick this store has handed out; CreateItem and Update(value, id) keep it
        /// strictly rising, so two local changes never share a tick.
        /// </summary>
        public System.DateTime maxTick { get { return mdBase.maxTick; } set { mdBase.maxTick = value; } }
        public DateTime m_lastSyncTimeMax;
        /// <summary>
        /// Tick recorded at the last sync; Update(value, id) compares an item's creation tick with
        /// it to decide whether a local delete removes the entry outright.
        /// </summary>
        public DateTime m_lastSyncMaxTick
        {
            get { return mdBase.LastSyncMaxTick; }
            set { mdBase.LastSyncMaxTick = value; }
        }
        #region Publict Fucntion

        /// <summary>
        /// Builds the replica-to-latest-tick map from the highest replicaTickes per replica among
        /// stored items, then merges each otherKnowledge entry, keeping the later tick. Example:
        /// items {r1:T5, r1:T8, r2:T3} and otherKnowledge {r2:T6, r3:T1} give {r1:T8, r2:T6,
        /// r3:T1}. Any exception is written to the console and null is returned.
        /// </summary>
        public Knowledge GetKnowledge()
        {
            //computer current Knowledge
            List<Int32> deviceIDs = new List<int>();
            // With no items only this device is reported, at tick zero, and otherKnowledge is left
            // out; a peer's GetUpdateItems then sends all items of every other replica it knows.
            if (mdBase._MetaDataStore.Count == 0)
            {
                return new Knowledge() { { _deviceShortID, DateTime.FromBinary(0) } };//sent knowleage, also for self
            }
            try
            {
                // Distinct replica ids in first-seen order; a replica is listed only if at least
                // one stored item carries it.
                var replicaIds = from n in mdBase._MetaDataStore.Values select n.replicaId;
                foreach (var replicaId in replicaIds)
                {
                    if (!deviceIDs.Contains(replicaId))
                    {
                        deviceIDs.Add(replicaId);
                    }
                }
                Knowledge values = new Knowledge();


                foreach (var id in deviceIDs)
                {
                    // Max cannot meet an empty sequence here, because each id was taken from at
                    // least one item.
                    IEnumerable<DateTime> tempDateLst = from n in mdBase._MetaDataStore.Values where n.replicaId == id select n.replicaTickes;
                    values.Add(id, tempDateLst.Max());
                }

                var otherIds = otherKnowledge.Keys.ToList();
                foreach (var otherId in otherIds)
                {
                    if (values != null)
                    {
                        if (values.Keys.Contains(otherId))
                        {
                            // Later tick wins, so knowledge learned from peers can raise but never
                            // lower what the items themselves show.
                            values[otherId] = otherKnowledge[otherId] > values[otherId] ? otherKnowledge[otherId] : values[otherId];
                        }
                        else
                        {
                            values.Add(otherId, otherKnowledge[otherId]);
                        }
                    }
                }
                return values;
            }
            catch (Exception e)
            {
                Console.WriteLine("GetKnowledge  fail" + e.StackTrace);
                return null;
            }
        }
        /// <summary>
        /// Selects the items a peer lacks. For each replica in local knowledge, it takes the items
        /// last changed by that replica with a tick after the peer's tick for it, or all of that
        /// replica's items when the peer has no tick for it. Example: local {r1:T5, r2:T9}, peer
        /// {r1:T7}: r1 is skipped because T7 is not earlier than T5, and every r2 item is returned.
        /// </summary>
        public ObservableCollection<MergeDataEntry> GetUpdateItems(Knowledge peerKnowledge)
        {
            //return update table depand on otherKnowledge
            localKnowledge = GetKnowledge();
            ObservableCollection<MergeDataEntry> mergeTable = new ObservableCollection<MergeDataEntry>();
            // A replica known only through otherKnowledge has no stored items, so the queries
            // below find nothing for it.
            foreach (var replicaID in localKnowledge.Keys)
            {
                List<ulong> idLst = new List<ulong>();
                if (peerKnowledge.Keys.Contains(replicaID))
                {
                    if (peerKnowledge[replicaID] < localKnowledge[replicaID])
                    {
                        idLst = (from item in mdBase._MetaDataStore
                                 where item.Value.replicaId == replicaID &&
                                 item.Value.replicaTickes > peerKnowledge[replicaID]
                                 select item.Key).ToList();
                    }
                }
                else
                {
                    idLst = (from item in mdBase._MetaDataStore
                             where item.Value.replicaId == replicaID
                             select item.Key).ToList();
                }
                foreach (var id in idLst)
                {
                    // Each entry pairs the meta and physic records stored under the same index,
                    // which is why the two stores must share keys; an index missing from the
                    // physic store throws KeyNotFoundException.
                    MergeDataEntry mergeData = new MergeDataEntry(mdBase._MetaDataStore[id], mdBase._PhysicDataStore[id], _deviceShortID);
                    // Deleted items can remain in the store with the Deleted flag (see
                    // Update(value, id)), so they go out to peers as deletions, marked by this
                    // detail text.
                    if (mdBase._PhysicDataStore[id].FileChangedFlage == WatcherChangeTypes.Deleted)
                    {
                        mergeData.detail = "Item deleted !";
                    }
                    mergeTable.Add(mergeData);
                }
            }
            return mergeTable;
        }
        /// <summary>
        /// newKnowledge receives, for each replica we know, the later of our tick and the peer's
        /// tick. It must not already hold those keys, because Add throws on a duplicate key.
        /// </summary>
        public ObservableCollection<MergeDataEntry> GetUpdateItems(Knowledge peerKnowledge, ref Knowledge newKnowledge)
        {
            //return update table depand on otherKnowledge
            localKnowledge = GetKnowledge();
            ObservableCollection<MergeDataEntry> mergeTable = new ObservableCollection<MergeDataEntry>();
            foreach (var replicaID in localKnowledge.Keys)
            {

                // Item selection matches the one-argument overload, and newKnowledge gets an entry
                // for every local replica, including those the peer is ahead on. Example: local
                // {r1:T5}, peer {r1:T7} adds r1:T7 and returns no items.
                if (peerKnowledge.Keys.Contains(replicaID))
                {
                    if (peerKnowledge[replicaID] < localKnowledge[replicaID])
                    {
                        newKnowledge.Add(replicaID, localKnowledge[replicaID]);

                        // Only this replica's items past the peer's tick for it, so each item is
                        // added once, under the replica that last changed it.
                        var metalist = from t in mdBase._MetaDataStore.Values where t.replicaId == replicaID && t.replicaTickes > peerKnowledge[replicaID] select t;
                        foreach (var m in metalist)
                        {
                            // Finds the key by comparing every stored value with m using == and
                            // taking the first match, so each item costs a full pass over the
                            // store.
                            var id = (from n in mdBase._MetaDataStore where n.Value == m select n.Key).ElementAt(0);
                            var mergeData = new MergeDataEntry(m, mdBase._PhysicDataStore[id], _deviceShortID);
                            mergeTable.Add(mergeData);
                        }
                    }
                    else
                    {
                        newKnowledge.Add(replicaID, peerKnowledge[replicaID]);
                    }
                }
                else
                {
                    newKnowledge.Add(replicaID, localKnowledge[replicaID]);
                    // The peer has no tick for this replica, so all of its items go out; unlike
                    // the one-argument overload, no detail text is set for deleted items.
                    var metalist = from t in mdBase._MetaDataStore.Values where t.replicaId == replicaID select t;
                    foreach (var m in metalist)
                    {
                        var id = (from n in mdBase._MetaDataStore where n.Value == m select n.Key).ElementAt(0);
                        var mergeData = new MergeDataEntry(m, mdBase._PhysicDataStore[id], _deviceShortID);
                        mergeTable.Add(mergeData);
                    }
                }
            }
            return mergeTable;
        }
        /// <summary>
        /// Reduces any number of update tables to one by merging the first two, removing them and
        /// appending the result until one is left, while conflicts collect in DiffTable across all
        /// rounds. The caller's updateTables is consumed this way. Example: [A, B, C] becomes [C,
        /// AB] and then C merged with AB, with C on the local side. An empty list throws
        /// ArgumentOutOfRangeException at the final index.
        /// </summary>
        public static ObservableCollection<MergeDataEntry> GetMergeTable(ObservableCollection<ObservableCollection<MergeDataEntry>> updateTables, ref ObservableCollection<ObservableCollection<MergeDataEntry>> DiffTable)
        {
            while (updateTables.Count > 1)
            {
                ObservableCollection<MergeDataEntry> mergedTable = GetMergeTable(updateTables[0], updateTables[1], ref DiffTable);
                // The second Remove sees the former second table at index 0, so both merged tables
                // are dropped.
                updateTables.Remove(updateTables[0]);
                updateTables.Remove(updateTables[0]);
                updateTables.Add(mergedTable);
            }
            return updateTables[0];
        }
        /// <summary>
        /// Items found in both tables by guid, or by path ignoring case, are moved into DiffTable
        /// as conflicts instead of the union. DiffTable is replaced with the result of
        /// AddToConflictTable, which is why it is passed by ref.
        /// </summary>
        public static ObservableCollection<MergeDataEntry> GetMergeTable(ObservableCollection<MergeDataEntry> localUpdateTable, ObservableCollection<MergeDataEntry> remoteUpdateTable, ref ObservableCollection<ObservableCollection<MergeDataEntry>> DiffTable)
        {
            // The union starts with all local entries; conflicting ones are taken out again in the
            // final pass.
            ObservableCollection<MergeDataEntry> unionTable = new ObservableCollection<MergeDataEntry>();
            foreach (var localItem in localUpdateTable)
            {
                unionTable.Add(localItem);
            }

            // These LINQ queries are deferred, so each Contains call reruns them over
            // localUpdateTable and sees the items the first phase removes from it.
            var localPaths = from p in localUpdateTable select p.itemPath.ToLowerInvariant();
            var localGuids = from n in localUpdateTable select n.guid;
            if (DiffTable.Count != 0)
            {
                // The conflict groups are copied first because AddToConflictTable changes
                // DiffTable during the loop. Enumerating DiffTable directly would throw.
                ObservableCollection<ObservableCollection<MergeDataEntry>> tempDiffTable = new ObservableCollection<ObservableCollection<MergeDataEntry>>();
                {

                    foreach (var conflictGroup in DiffTable)
                    {
                        tempDiffTable.Add(conflictGroup);
                    }
                }
                // A local item matching an existing conflict group by guid or case-insensitive
                // path joins that group and is removed from the caller's localUpdateTable; because
                // of the break, at most one local item moves into each group per call.
                foreach (var conflictGroup in tempDiffTable)
                {
                    // conflictGroup itself is never modified, because AddToConflictTable builds a
                    // new group instead of appending to the old one, so this enumeration stays
                    // valid.
                    foreach (var mergeData in conflictGroup)
                    {

                        if (localGuids.Contains(mergeData.guid) || localPaths.Contains(mergeData.itemPath.ToLowerInvariant()))
                        {
                            MergeDataEntry temp = (from item in localUpdateTable where (item.guid == mergeData.guid || String.Equals(item.itemPath, mergeData.itemPath, StringComparison.InvariantCultureIgnoreCase)) select item).ElementAt(0);
                            localUpdateTable.Remove(temp);

                            DiffTable = AddToConflictTable(temp, DiffTable);
                            break;
                        }
                    }

                }

            }
            if (remoteUpdateTable != null)
            {
                //local remote  is Relative!
                var remoteGuids = from m in remoteUpdateTable select m.guid;
                var remotePaths = from p in remoteUpdateTable select p.itemPath;

                // Each remote entry is checked against the local side. A matching guid, or failing
                // that a matching path ignoring case, is a conflict: the local entry leaves the
                // union and both entries go into DiffTable. Anything else is added to the union.
                foreach (var g in remoteGuids)
                {
                    if (localUpdateTable != null)
                    {
                        if (localGuids.Contains(g))
                        {
                            MergeDataEntry tempL = (from lv in localUpdateTable where lv.guid == g select lv).ElementAt(0);
                            unionTable.Remove(tempL);
                            MergeDataEntry tempR = (from rv in remoteUpdateTable where rv.guid == g select rv).ElementAt(0);
                            DiffTable = AddToConflictTable(tempL, DiffTable);
                            DiffTable = AddToConflictTable(tempR, DiffTable);
                        }
                        else
                        {

                            // The first remote entry with this guid supplies the path, and its
                            // lowercase form is compared with localPaths, which are lowercase
                            // already.
                            string tempPath = (from n in remoteUpdateTable where n.guid == g select n.itemPath).ElementAt(0);
                            // Example: local guid A at "docs\a.txt" and remote guid B at
                            // "DOCS\A.TXT": the guids differ but the paths match, so both land in
                            // one conflict group, the second joining through the path check in
                            // AddToConflictTable.
                            if (localPaths.Contains(tempPath.ToLowerInvariant()))
                            {
                                MergeDataEntry tempL = (from lv in localUpdateTable where string.Equals(lv.itemPath, tempPath, StringComparison.InvariantCultureIgnoreCase) select lv).ElementAt(0);
                                unionTable.Remove(tempL);
                                MergeDataEntry tempR = (from rv in remoteUpdateTable where string.Equals(rv.itemPath, tempPath, StringComparison.InvariantCultureIgnoreCase) select rv).ElementAt(0);
                                DiffTable = AddToConflictTable(tempL, DiffTable);
                                DiffTable = AddToConflictTable(tempR, DiffTable); ;
                            }
                            else
                            {
                                MergeDataEntry temp = (from rv in remoteUpdateTable where string.Equals(rv.itemPath, tempPath, StringComparison.InvariantCultureIgnoreCase) select rv).ElementAt(0);
                                unionTable.Add(temp);
                            }
                        }
                    }
                }
            }


            // Final pass: any union entry matching any conflict group by guid or case-insensitive
            // path is dropped, including remote entries that clash with groups from earlier
            // rounds; the loop runs over a copy because unionTable is changed inside it.
            if (DiffTable.Count != 0)
            {
                ObservableCollection<MergeDataEntry> tempUnionTable = new ObservableCollection<MergeDataEntry>();
                {
                    foreach (var temp in unionTable)
                    {
                        tempUnionTable.Add(temp);
                    }
                }

                foreach (ObservableCollection<MergeDataEntry> conflictGroup in DiffTable)
                {
                    var guids = from g in conflictGroup select g.guid;
                    var paths = from p in conflictGroup select p.itemPath.ToLowerInvariant();
                    foreach (var entry in tempUnionTable)
                    {
                        if (guids.Contains(entry.guid) || paths.Contains(entry.itemPath.ToLowerInvariant()))
                        {
                            unionTable.Remove(entry);

                        }
                    }
                }
            }
            return unionTable;
        }

        /// <summary>
        /// Same pairwise reduction as the list form of GetMergeTable, but with no conflict
        /// tracking, so entries equal under MergeDataEntry.Equals appear once. The caller's
        /// collection is consumed, and an empty one throws ArgumentOutOfRangeException.
        /// </summary>
        public static ObservableCollection<MergeDataEntry> GetLocalUpdateTable(ObservableCollection<ObservableCollection<MergeDataEntry>> updateCollection)
        {
            while (updateCollection.Count > 1)
            {
                ObservableCollection<MergeDataEntry> mergedTable = GetLocalUpdateTable(updateCollection[0], updateCollection[1]);
                updateCollection.Remove(updateCollection[0]);
                updateCollection.Remove(updateCollection[0]);
                updateCollection.Add(mergedTable);
            }
            return updateCollection[0];
        }

        /// <summary>
        /// Removes from table2 every entry that Equals one in table1, then returns table1 followed
        /// by what remains of table2, with duplicates also dropped by Union. The array snapshot
        /// lets the loop remove from table2 while enumerating, and table2 stays changed for the
        /// caller.
        /// </summary>
        static ObservableCollection<MergeDataEntry> GetLocalUpdateTable(ObservableCollection<MergeDataEntry> table1, ObservableCollection<MergeDataEntry> table2)
        {
            MergeDataEntry[] temptable = table2.ToArray();
            ObservableCollection<MergeDataEntry> unionTable = new ObservableCollection<MergeDataEntry>();
            temptable = (from c in table2 select c).ToArray();
            foreach (var t in table1)
            {
                foreach (var p in temptable)
                {
                    if (t.Equals(p))
                    {
                        table2.Remove(p);
                    }
                }
            }

            var temp = table1.Union(table2);
            foreach (var t in temp)
            {
                unionTable.Add(t);
            }
            return unionTable;
        }
        /// <summary>
        /// Puts mergeData into the first group that has an entry with the same guid or the same
        /// path ignoring case, or else into a new one-entry group at the end. A matched group is
        /// replaced by a copy with mergeData appended, moved to the end of the table, and the
        /// passed table itself is changed and returned. Example: [[a(g1)], [b(g2)]] plus c(g1)
        /// gives [[b], [a, c]].
        /// </summary>
        private static ObservableCollection<ObservableCollection<MergeDataEntry>> AddToConflictTable(MergeDataEntry mergeData, ObservableCollection<ObservableCollection<MergeDataEntry>> oldConfTable)
        {

            ObservableCollection<ObservableCollection<MergeDataEntry>> newTable = new ObservableCollection<ObservableCollection<MergeDataEntry>>();
            if (oldConfTable.Count != 0)
            {
                // Groups are enumerated from the copy newTable because oldConfTable is changed
                // inside the loop; the return right after that change ends the enumeration.
                foreach (var conflictGroup in oldConfTable)
                {
                    newTable.Add(conflictGroup);
                }


                foreach (var conflictGroup in newTable)
                {
                    foreach (var entry in conflictGroup)
                    {
                        if (entry.guid == mergeData.guid || String.Equals(entry.itemPath, mergeData.itemPath, StringComparison.InvariantCultureIgnoreCase))
                        {
                            var oldGroup = (from n in oldConfTable where n.Contains(entry) select n).ElementAt(0);
                            oldConfTable.Remove(oldGroup);

                            ObservableCollection<MergeDataEntry> extendedGroup = new ObservableCollection<MergeDataEntry>();

                            {
                                foreach (var t in conflictGroup)
                                {
                                    extendedGroup.Add(t);
                                }
                            }

                            extendedGroup.Add(mergeData);
                            oldConfTable.Add(extendedGroup);
                            return oldConfTable;
                        }
                    }
                }
                ObservableCollection<MergeDataEntry> newGroup = new ObservableCollection<MergeDataEntry>();
                newGroup.Add(mergeData);
                oldConfTable.Add(newGroup);
                return oldConfTable;

            }
            else
            {
                ObservableCollection<MergeDataEntry> newGroup = new ObservableCollection<MergeDataEntry>();
                newGroup.Add(mergeData);
                oldConfTable.Add(newGroup);

                return oldConfTable;
            }
        }

        /// <summary>
        /// Looks up the lowercase path in the path index, so "A.txt" and "a.TXT" count as the same
        /// item; the stores themselves are not scanned.
        /// </summary>
        public bool ContainItem(PhysicDataEntry item)
        {
            if (mdBase._PhysicDataMap.ContainsKey(item._itemPath.ToLowerInvariant()))
            {
                return true;
            }
            return false;
        }

        public bool ContainItem(string filepath)
        {
            if (mdBase._PhysicDataMap.ContainsKey(filepath.ToLowerInvariant()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first physic entry whose path matches ignoring case, found by scanning the
        /// store rather than the index; ElementAt throws ArgumentOutOfRangeException when nothing
        /// matches.
        /// </summary>
        public PhysicDataEntry PhysicalDiffList(PhysicDataEntry item)
        {
            var matches = from n in mdBase._PhysicDataStore.Values where string.Equals(n._itemPath, item._itemPath, StringComparison.InvariantCultureIgnoreCase) select n;
            return (matches.ElementAt(0));
        }
        /// <summary>
        /// Finds the physic entry by path, then its key by == on the values, and returns the meta
        /// entry under that key; it throws like PhysicalDiffList when the path is unknown.
        /// </summary>
        public MetaItemEntry MetaDiffList(PhysicDataEntry item)
        {
            var matches = from n in mdBase._PhysicDataStore.Values where string.Equals(n._itemPath, item._itemPath, StringComparison.InvariantCultureIgnoreCase) select n;
            var temp = matches.ElementAt(0);
            var keys = from k in mdBase._PhysicDataStore where k.Value == temp select k.Key;
            var key = keys.ElementAt(0);
            return mdBase._MetaDataStore[key];

        }
        #region Metadata Funcitons
        /// <summary>
        /// Outlook format mergeData update, matched by guid; the path index follows the item.
        /// </summary>
        /// <param name="mergeData"></param>
        /// <returns></returns>
        public bool OutlookUpdate(MergeDataEntry mergeData)
        {
            {
                try
                {
                    // The sender's replica tick is merged into otherKnowledge before the stores
                    // are touched, so if a later step throws and false is returned, the raised
                    // tick stays.
                    if (this.otherKnowledge.Keys.Contains(mergeData.replicaId))
                    {
                        this.otherKnowledge[mergeData.replicaId] = this.otherKnowledge[mergeData.replicaId].Ticks > mergeData.replicaTickes.Ticks ? this.otherKnowledge[mergeData.replicaId] : mergeData.replicaTickes;
                    }
                    else
                    {
                        this.otherKnowledge.Add(mergeData.replicaId, mergeData.replicaTickes);
                    }

                    // Emptiness is judged by the physic store while matching is by guid in the
                    // meta store; with an empty store even an entry flagged Deleted is stored.
                    if (mdBase._PhysicDataStore.Count != 0)
                    {
                        var tempguids = from n in mdBase._MetaDataStore.Values select n._guid;
                        if (tempguids.Contains(mergeData.guid))
                        {
                            //exsit item: guid =>physicdata,update both meta and physic

                            var id = (from n in mdBase._MetaDataStore where n.Value._guid == mergeData.guid select n.Key).ElementAt(0);
                            // The item is matched by guid here, not by path; the path index follows
                            // the item's new path, so later local changes find it.
                            mdBase._PhysicDataMap.Remove(mdBase._PhysicDataStore[id]._itemPath.ToLowerInvariant());
                            // The indexer assignment overwrites any existing mapping for the new
                            // path, so a path already held by another index now points at this
                            // one.
                            mdBase._PhysicDataMap[mergeData.itemPath.ToLowerInvariant()] = id;
                            // Both records are replaced under the same index; the modify time
                            // comes from mergeData, not from the file on disk as in
                            // Update(mergeData, basePath).
                            mdBase._PhysicDataStore[id] = new PhysicDataEntry(mergeData.itemPath, mergeData.FileChangedFlage, mergeData.lastModifyTime);
                            mdBase._MetaDataStore[id] = new MetaItemEntry(mergeData.guid, mergeData.replicaTickes, mergeData.replicaId, mergeData.createTickes, mergeData.createId);
                        }
                        else
                        {
                            // An unknown item that arrives deleted is not stored; only
                            // otherKnowledge was raised.
                            if (mergeData.FileChangedFlage.Equals(WatcherChangeTypes.Deleted))
                            {
                                //do nothing
                            }
                            else
                            {
                                //new item  update
                                mdBase.CurIndex += 1;
                                // CurIndex was raised first, so the new index is one past the last
                                // handed out and all three stores share it.
                                mdBase._PhysicDataMap[mergeData.itemPath.ToLowerInvariant()] = mdBase.CurIndex;
                                mdBase._PhysicDataStore.Add(mdBase.CurIndex, new PhysicDataEntry(mergeData.itemPath, mergeData.FileChangedFlage, mergeData.lastModifyTime));
                                mdBase._MetaDataStore.Add(mdBase.CurIndex, new MetaItemEntry(mergeData.guid, mergeData.replicaTickes, mergeData.replicaId, mergeData.createTickes, mergeData.createId));
                            }
                        }
                    }
                    else
                    {
                        //add first item. if flage = delete . new file,  update
                        mdBase.CurIndex += 1;
                        mdBase._PhysicDataMap[mergeData.itemPath.ToLowerInvariant()] = mdBase.CurIndex;
                        mdBase._PhysicDataStore.Add(mdBase.CurIndex, new PhysicDataEntry(mergeData.itemPath, mergeData.FileChangedFlage, mergeData.lastModifyTime));
                        mdBase._MetaDataStore.Add(mdBase.CurIndex, new MetaItemEntry(mergeData.guid, mergeData.replicaTickes, mergeData.replicaId, mergeData.createTickes, mergeData.createId));

                    }
                    return true;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Pelravel.Update" + e.ToString());
                    return false;
                }
            }
        }
        #region update last sync tick
        /// <summary>
        /// Records the current maxTick as the sync point under lockObj; later local items get ticks
        /// above it, which is how Update(value, id) tells new local items from ones that existed at
        /// the last sync.
        /// </summary>
        public void SaveLastSyncMaxTick()
        {
            lock(lockObj)
            {
                m_lastSyncMaxTick = maxTick;
            }
        }

        /// <summary>
        /// Moves the last sync tick forward only; a tick at or below the stored one is ignored.
        /// </summary>
        public void UpdateLastSyncMaxTick(DateTime tick)
        {
            lock(lockObj)
            {
                if(tick > m_lastSyncMaxTick)
                {
                    m_lastSyncMaxTick = tick;
                }
            }
        }
        #endregion
        /// <summary>
        /// Update the mergeDataEntry to metaStore update or Create guid to index. The Path's last Modify time is the file's. 
        /// </summary>
        /// <param name="mergeData"></param>
        /// <param name="basePath"></param>
        /// <returns></returns>
        public bool Update(MergeDataEntry mergeData, string basePath)
        {
            try
            {
                // As in OutlookUpdate, the sender's tick is merged into otherKnowledge first and
                // stays raised even if a later step fails.
                if (this.otherKnowledge.Keys.Contains(mergeData.replicaId))
                {
                    this.otherKnowledge[mergeData.replicaId] = this.otherKnowledge[mergeData.replicaId].Ticks > mergeData.replicaTickes.Ticks ? this.otherKnowledge[mergeData.replicaId] : mergeData.replicaTickes;
                }
                else
                {
                    this.otherKnowledge.Add(mergeData.replicaId, mergeData.replicaTickes);
                }

                if (mdBase._PhysicDataStore.Count != 0)
                {
                    var temppath = mergeData.itemPath.ToLowerInvariant();
                    // Matched by lowercase path, not by guid, so an incoming entry with another
                    // guid for a known path overwrites that item's meta, guid included.
                    if (mdBase._PhysicDataMap.ContainsKey(temppath))
                    {
                        //exsit item: path=>index=>meta index=>physic.  update both meta and physic
                        var index = mdBase._PhysicDataMap[temppath];
                        // An incoming deletion removes the item from all three stores rather than
                        // keeping a Deleted marker.
                        if (mergeData.FileChangedFlage == WatcherChangeTypes.Deleted)
                        {
                            //deleted update
                            mdBase._PhysicDataMap.Remove(temppath);
                            mdBase._PhysicDataStore.Remove(index);
                            mdBase._MetaDataStore.Remove(index);
                            return true;
                        }
                        else
                        {
                            //exsit item update physic and meta
                            mdBase._PhysicDataStore.Remove(index);
                            // The modify time is read from the file at basePath joined with the
                            // item path, so the file should be in place before this call; Remove
                            // then Add keeps the same index.
                            mdBase._PhysicDataStore.Add(index, new PhysicDataEntry(mergeData.itemPath, mergeData.FileChangedFlage, new FileInfo(System.IO.Path.Combine(basePath, mergeData.itemPath)).LastWriteTime));
                            mdBase._MetaDataStore.Remove(index);
                            mdBase._MetaDataStore.Add(index, new MetaItemEntry(mergeData.guid, mergeData.replicaTickes, mergeData.replicaId, mergeData.createTickes, mergeData.createId));
                        }
                    }
                    else
                    {
                        if (mergeData.FileChangedFlage.Equals(WatcherChangeTypes.Deleted))
                        {
                            //doing nothing
                        }
                        else
                        {
                            //new item  update
                            mdBase.CurIndex += 1;
                            // Add cannot meet a duplicate here, because this branch runs only when
                            // the path index lacks the key.
                            mdBase._PhysicDataMap.Add(mergeData.itemPath.ToLowerInvariant(), mdBase.CurIndex);
                            mdBase._PhysicDataStore.Add(mdBase.CurIndex, new PhysicDataEntry(mergeData.itemPath, mergeData.FileChangedFlage, new FileInfo(System.IO.Path.Combine(basePath, mergeData.itemPath)).LastWriteTime));
                            mdBase._MetaDataStore.Add(mdBase.CurIndex, new MetaItemEntry(mergeData.guid, mergeData.replicaTickes, mergeData.replicaId, mergeData.createTickes, mergeData.createId));
                        }
                    }
                }
                else
                {
                    //add first item
                    mdBase.CurIndex += 1;
                    // Unlike the branch above, the first item is stored even when it is flagged
                    // Deleted.
                    mdBase._PhysicDataMap.Add(mergeData.itemPath.ToLowerInvariant(), mdBase.CurIndex);
                    mdBase._PhysicDataStore.Add(mdBase.CurIndex, new PhysicDataEntry(mergeData.itemPath, mergeData.FileChangedFlage, new FileInfo(System.IO.Path.Combine(basePath, mergeData.itemPath)).LastWriteTime));
                    mdBase._MetaDataStore.Add(mdBase.CurIndex, new MetaItemEntry(mergeData.guid, mergeData.replicaTickes, mergeData.replicaId, mergeData.createTickes, mergeData.createId));
                }
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Pelravel.Update" + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Update the physict stroe according to path. or create.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool Update(PhysicDataEntry value)
        {
            // Routes a local change: a known path goes to Update(value, index) with the index from
            // the path index, and an unknown one to CreateItem, which only calls back here for a
            // known path, so the two never loop.
            if (ContainItem(value))//已经存在
            {
                if (mdBase._PhysicDataMap.ContainsKey(value._itemPath.ToLowerInvariant()))
                    return Update(value, mdBase._PhysicDataMap[value._itemPath.ToLowerInvariant()]);
            }
            else
            {
                return CreateItem(value);
            }
            return false;
        }

        /// <summary>
        /// Update the Physic Store and Meta international use On the index.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool Update(PhysicDataEntry value, ulong id)
        {
            // Applies a local change to the item at id: the path index, path, change flag and
            // modify time are updated in place, then the item gets a fresh tick and this device as
            // replicaId so it is sent to peers. Returns false when id has no meta entry.
            if (mdBase._MetaDataStore.ContainsKey(id))
            {
                if (value.FileChangedFlage == WatcherChangeTypes.Deleted)
                {
                    bool needModify = false;
                    // A deletion removes the item outright only when it was created after the last
                    // sync tick and by this device; otherwise it falls through and is kept with
                    // the Deleted flag so peers receive it. Example: last sync tick T100, item
                    // created at T120 here is removed, one created at T80 is kept as Deleted.
                    if (mdBase._MetaDataStore[id].createTickes > m_lastSyncMaxTick)
                    {
                        needModify = true;
                    }
                    if (needModify)
                    {
                        if (mdBase._MetaDataStore[id].createId == this._deviceShortID)
                        {
                            mdBase._PhysicDataMap.Remove(mdBase._PhysicDataStore[id]._itemPath.ToLowerInvariant());
                            mdBase._PhysicDataStore.Remove(id);
                            mdBase._MetaDataStore.Remove(id);
                            return true;
                        }
                    }

                }
                // The path index follows the item's new path, so a rename by old path is found by its
                // new path afterwards.
                mdBase._PhysicDataMap.Remove(mdBase._PhysicDataStore[id]._itemPath.ToLowerInvariant());
                mdBase._PhysicDataMap[value._itemPath.ToLowerInvariant()] = id;
                mdBase._PhysicDataStore[id]._itemPath = value._itemPath;
                mdBase._PhysicDataStore[id].FileChangedFlage = value.FileChangedFlage;
                mdBase._PhysicDataStore[id]._lastModifyTime = value._lastModifyTime;

                // Ticks must keep rising: if the file time is not beyond maxTick, maxTick is
                // bumped by one tick and used, otherwise the file time becomes both the item's
                // tick and the new maxTick. Example: maxTick T100 with file time T90 gives T101;
                // file time T200 gives T200.
                if (maxTick >= value._lastModifyTime)
                {
                    this.maxTick = System.DateTime.FromBinary(this.maxTick.Ticks + 1);
                    mdBase._MetaDataStore[id].replicaTickes = maxTick;
                }
                else
                {
                    mdBase._MetaDataStore[id].replicaTickes = value._lastModifyTime;
                    this.maxTick = value._lastModifyTime;
                }

                mdBase._MetaDataStore[id].replicaId = this._deviceShortID;
                return true;
            }
            else
            {
                return false; //存在但 找不到
            }
        }
        /// <summary>
        /// Update with oldRelativePath ,International use on the index.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="oldRelativePath"></param>
        /// <returns></returns>
        public bool Update(PhysicDataEntry value, string oldRelativePath)
        {
            // The old path is found by scanning the physic store rather than the path index, and
            // the first matching key is used.
            var tempPaths = from n in mdBase._PhysicDataStore.Values select n._itemPath;
            // Both the check and the lookup below ignore case, as the path index does.
            if (tempPaths.Contains(oldRelativePath, StringComparer.InvariantCultureIgnoreCase))
            {
                var keys = from n in mdBase._PhysicDataStore where string.Equals(n.Value._itemPath, oldRelativePath, StringComparison.InvariantCultureIgnoreCase) select n.Key;
                var key = keys.ElementAt(0);
                return Update(value, key);
            }

            return false;
        }
        /// <summary>
        /// Create item in metastore, International use On index.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool CreateItem(PhysicDataEntry value)
        {
            // CurIndex is raised before the check in CreateItem(value, id), so an index is used up
            // even when the path already exists and the call becomes an update.
            mdBase.CurIndex += 1;
            return CreateItem(value, mdBase.CurIndex);
        }
        /// <summary>
        /// Create item in metastore, International use On index.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool CreateItem(PhysicDataEntry value, ulong id)
        {
            // The physic entry object itself is stored, and the meta entry gets this device as
            // replica with a tick from the same rising rule as Update(value, id); a path already
            // in the index is handed to Update(value) instead.
            if (!ContainItem(value))
            {
                mdBase._PhysicDataMap.Add(value._itemPath.ToLowerInvariant(), id);
                mdBase._PhysicDataStore.Add(id, value);
                if (maxTick >= value._lastModifyTime)
                {
                    this.maxTick = System.DateTime.FromBinary(this.maxTick.Ticks + 1);
                    var metaitem = new MetaItemEntry(_deviceShortID, this.maxTick);
                    mdBase._MetaDataStore.Add(id, metaitem); //refresh the max tick value
                }
                else
                {
                    var metaitem = new MetaItemEntry(_deviceShortID, value._lastModifyTime);
                    this.maxTick = value._lastModifyTime;
                    mdBase._MetaDataStore.Add(id, metaitem); //refresh the max tick value
                }
                return true;
            }
            else
            {
                return Update(value);
            }
        }
        #endregion
        public ObservableCollection<MergeDataEntry> DiffList = new ObservableCollection<MergeDataEntry>();
        #endregion
        #region Print For Debug
        /// <summary>
        /// Log Path "&lt;Public Documents&gt;\PELRAVEL\DataSync\DEBUGMESSAGE.txt"
        /// </summary>
        string logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "PELRAVEL\\DataSync\\DEBUGMESSAGE.txt");
        /// <summary>
        ///Call Print DEBUG Message,Set Print Path,
        /// </summary>
        /// <param name="logPath">Define Print Path</param>
        /// 

        object lockObj = new object();
        /// <summary>
        /// Deletes any existing file at the given path and makes it the target of later DebugWrite
        /// calls, which append and so create it again.
        /// </summary>
        public void PrintData(string logPath)
        {
            if (File.Exists(logPath))
            {
                File.Delete(logPath);
            }
            this.logPath = logPath;
        }
        /// <summary>
        /// Call This Function With Print.
        /// </summary>
        private void PrintData()
        {
            // Dumps knowledge, the last sync time, otherKnowledge and every stored item; the loop
            // reads the physic store with each meta key, so it relies on both stores sharing keys.
            DebugWrite(" Knowledge : " + this.GetKnowledge().ToString() + " Time : " + m_lastSyncTime.Ticks.ToString() + this.m_lastSyncTime.ToString());
            string tempForOtherKnowledge = "OtherKnowledge : ";
            foreach (var c in otherKnowledge)
            {
                tempForOtherKnowledge += (c.Key.ToString() + " : " + c.Value.Ticks.ToString());
            }
            DebugWrite(tempForOtherKnowledge);
            foreach (var key in mdBase._MetaDataStore.Keys)
            {
                DebugWrite("Index : " + key + " MetaData " + this.mdBase._MetaDataStore[key].DebugToString() + Environment.NewLine + "     Physic Data " + this.mdBase._PhysicDataStore[key].DebugToString());
            }

        }
        /// <summary>
        /// Write Message with STR
        /// </summary>
        /// <param name="mess">String For Print Message</param>
        private void DebugWrite(string mess)
        {
            // FileMode.Append creates a missing file but not its directory; each message opens and
            // closes the file, so nothing stays open between calls.
            using (FileStream file = new FileStream(this.logPath, System.IO.FileMode.Append, FileAccess.Write))
            {
                using (StreamWriter sw = new StreamWriter(file))
                {
                    sw.WriteLine(mess);
                }
                file.Close();
            }
        }
        #endregion
    }
}
