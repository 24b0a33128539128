/*
 * Drives the sync metadata sources through their public calls and checks what each one reports to
 * a peer. Each test gets its own working folder and random group name from the fields, so the
 * stores of different tests never share a folder. Cleanup steps pile up in undo as sources and
 * items are made, and Dispose runs them before the old working folder comes back. The folder tests
 * change real files and poll with Until, because the watchers record changes on their own threads.
 * The Outlook tests add items through the Office interop, hand in peer entries whose encrypted
 * files sit in the transfer folder, and read back what GetUpdateItems returns; on Mono, MonoPaths
 * must run first and again after each GetUpdateItems.
 */
using SyncMetaData;
using SyncMetaData.Metadata;
using SyncMetaData.OutlookData;
using SyncModel.Server;
using SyncNetWork;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;
using Table = System.Collections.ObjectModel.ObservableCollection<SyncMetaData.Metadata.MergeDataEntry>;

namespace SyncTests
{
    /// <summary>
    /// 003's sources as SyMetaData makes them and 007's view models call them. Each test runs in its
    /// own temporary working folder, where 003 keeps its PELRAVEL\DataSync folders under Mono.
    /// </summary>
    public class MetaDataTests : IDisposable
    {
        /// <summary>
        /// Upper bound for every wait: Until polls for up to this long, and Export waits this long
        /// for the worker to finish.
        /// </summary>
        static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);
        readonly string oldDir = Environment.CurrentDirectory;
        readonly string dir = TestFolders.Make();
        /// <summary>
        /// A fresh group name per test, "G" plus the first 8 hex digits of a new Guid, so each
        /// test's store folder under MetaData is its own.
        /// </summary>
        readonly string group = "G" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Cleanup steps, added as sources and items are made and run in that order by Dispose.
        /// </summary>
        readonly List<Action> undo = new List<Action>();

        public MetaDataTests()
        {
            // The working folder must change before MonoPaths, whose relative paths then put the
            // PELRAVEL folders inside this test's folder.
            Environment.CurrentDirectory = dir;
            MonoPaths(group);
        }

        public void Dispose()
        {
            foreach (Action a in undo)
            {
                // Each step is tried on its own, so one failing cleanup neither skips the others
                // nor keeps the working folder from being restored.
                try { a(); } catch (Exception) { }
            }
            Environment.CurrentDirectory = oldDir;
        }

        #region folder sources

        [Fact]
        public void WatcherRecordsCreatedChangedAndDeletedFiles()
        {
            string folder = Folder("Docs");
            SyncGroup g = Group(group, folder);
            DataSource ds = Start(g, 1).SyncFolderDataSource;
            string x = Path.Combine(folder, "x.txt"), y = Path.Combine(folder, "y.txt");

            File.WriteAllText(x, "1");
            // Polled because the watcher records on its own thread; a missing key before the file
            // is seen just counts as not yet.
            Assert.True(Until(() => Seen(ds)["x.txt"].lastModifyTime == File.GetLastWriteTime(x)));
            // a sync ends: the peer now knows x, and the group's sync time moves on
            Knowledge peer = ds.GetKnowledge();
            EndSync(g, ItemType.Document);

            File.WriteAllText(x, "22");
            // Against the peer's knowledge only the newer change shows, flagged Changed rather
            // than Created.
            Assert.True(Until(() =>
            {
                MergeDataEntry e = Seen(ds, peer)["x.txt"];
                return e.FileChangedFlage == WatcherChangeTypes.Changed && e.lastModifyTime == File.GetLastWriteTime(x);
            }));

            // y comes and goes between two syncs, so no peer ever needs its delete; x's delete is sent
            File.WriteAllText(y, "y");
            // Waiting here makes sure y was recorded before it goes, so the test covers a recorded
            // item that is deleted before any sync.
            Assert.True(Until(() => Seen(ds).ContainsKey("y.txt")));
            File.Delete(y);
            File.Delete(x);
            // x was known to the peer, so its record stays as a Deleted entry for that peer.
            Assert.True(Until(() => Seen(ds, peer)["x.txt"].FileChangedFlage == WatcherChangeTypes.Deleted));
            // y's record is dropped altogether and does not show even against an empty knowledge.
            Assert.True(Until(() => !Seen(ds).ContainsKey("y.txt")));
        }

        [Fact]
        public void RestartFindsWhatChangedWhileStoppedFromSavedMetadata()
        {
            string folder = Folder("Docs", "a.txt", "b.txt");
            SyncGroup g = Group(group, folder);
            SyMetaData before = Start(g, 1);
            // a's guid is kept to check that the restart matches the saved record by path instead
            // of making a new one.
            Guid a = Seen(before.SyncFolderDataSource)["a.txt"].guid;
            EndSync(g, ItemType.Document);
            // Saving before Dispose is what lets the second start compare the folder with the
            // stored records.
            before.SaveMetaData();
            before.Dispose();

            File.WriteAllText(Path.Combine(folder, "a.txt"), "changed");
            // A write time five seconds ahead makes sure a's time differs from the saved one, even
            // if the rewrite lands within the same timestamp.
            File.SetLastWriteTime(Path.Combine(folder, "a.txt"), DateTime.Now.AddSeconds(5));
            File.Delete(Path.Combine(folder, "b.txt"));
            File.WriteAllText(Path.Combine(folder, "c.txt"), "new");

            // A second SyMetaData for the same group, expected to compare the saved store with the
            // folder: a newer time gives Changed, a missing file Deleted, an unknown file Created.
            Dictionary<string, MergeDataEntry> seen = Seen(Start(g, 1).SyncFolderDataSource);
            Assert.Equal(WatcherChangeTypes.Changed, seen["a.txt"].FileChangedFlage);
            Assert.Equal(a, seen["a.txt"].guid);
            Assert.Equal(WatcherChangeTypes.Deleted, seen["b.txt"].FileChangedFlage);
            Assert.Equal(WatcherChangeTypes.Created, seen["c.txt"].FileChangedFlage);
        }

        [Fact]
        public void AStoreFileHoldingAnotherTypeIsNotLoadedButRebuiltFromTheFolder()
        {
            SyncGroup g = Group(group, Folder("Docs", "a.txt"));
            // The store path the Document source loads for this group; under Mono CommonDocuments
            // is "", so this relative path resolves through the links MonoPaths made.
            string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "PELRAVEL", "DataSync", "MetaData", group, "Document.MetaData");
            // A valid serialized object of the wrong type: the file opens but holds no store, so
            // a.txt counts as new and is flagged Created.
            using (FileStream f = File.Create(store))
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(f, new System.Collections.ArrayList { "a.txt" });

            Assert.Equal(WatcherChangeTypes.Created, Seen(Start(g, 1).SyncFolderDataSource)["a.txt"].FileChangedFlage);
        }

        [Fact]
        public void KnowledgeAndUpdateItemsGiveEachDeviceWhatTheOtherLacks()
        {
            // A's folder is set with a trailing separator, as a drive's root is
            DataSource a = Start(Group(group + "A", Folder("A", "a.txt") + Path.DirectorySeparatorChar), 1).SyncFolderDataSource;
            // B is device 2 in a group of its own, so A and B hold separate stores, as two
            // machines would.
            DataSource b = Start(Group(group + "B", Folder("B", "b.txt")), 2).SyncFolderDataSource;

            // Each side's update list for the other is what the other's knowledge lacks, here just
            // the file that side alone holds.
            Table toB = a.GetUpdateItems(b.GetKnowledge()), toA = b.GetUpdateItems(a.GetKnowledge());
            Assert.Equal(new[] { "a.txt" }, toB.Select(e => e.itemPath));
            Assert.Equal(new[] { "b.txt" }, toA.Select(e => e.itemPath));
            // Applying the entries records each item on the other side under the same guid, so
            // afterwards neither side lacks anything.
            foreach (MergeDataEntry e in toB) b.UpdateMetadata(e);
            foreach (MergeDataEntry e in toA) a.UpdateMetadata(e);
            Assert.Equal(toB[0].guid, Seen(b)["a.txt"].guid);
            Assert.Empty(a.GetUpdateItems(b.GetKnowledge()));
            Assert.Empty(b.GetUpdateItems(a.GetKnowledge()));
            // a device behind on both replicas gets each item once
            var known = new Knowledge();
            // A knowledge with MinValue for replicas 1 and 2 is behind on both; A now holds its
            // own a.txt and B's b.txt and must give each of them once.
            Table toC = a.GetUpdateItems(new Knowledge { { 1, DateTime.MinValue }, { 2, DateTime.MinValue } }, ref known);
            Assert.Equal(new[] { "a.txt", "b.txt" }, toC.Select(e => e.itemPath).OrderBy(p => p));

            // a file new on A since: only it is for B
            File.WriteAllText(Path.Combine(dir, "A", "a2.txt"), "a2");
            // Polled for the watcher; once a2.txt is recorded, it alone is newer than B's
            // knowledge.
            Assert.True(Until(() => a.GetUpdateItems(b.GetKnowledge()).Select(e => e.itemPath).SequenceEqual(new[] { "a2.txt" })));
        }

        [Fact]
        public void MergeTableReportsAConflictWhenBothDevicesChangedOneFile()
        {
            // Stores used without any folder: items are made and changed through PhysicDataEntry
            // calls with explicit times.
            var a = new PELRAVELMetaDataStore { _deviceShortID = 1 };
            var b = new PELRAVELMetaDataStore { _deviceShortID = 2 };
            DateTime t = DateTime.Now;
            a.CreateItem(new PhysicDataEntry("f.txt", WatcherChangeTypes.Created, t));
            // B takes f from A, so both stores hold f under one guid before either changes it.
            foreach (MergeDataEntry e in a.GetUpdateItems(b.GetKnowledge())) b.Update(e, dir);
            a.CreateItem(new PhysicDataEntry("g.txt", WatcherChangeTypes.Created, t.AddSeconds(1)));
            // each device made its own h, and both changed the f they share
            a.CreateItem(new PhysicDataEntry("H.txt", WatcherChangeTypes.Created, t.AddSeconds(2)));
            b.CreateItem(new PhysicDataEntry("h.txt", WatcherChangeTypes.Created, t.AddSeconds(2)));
            // Both devices change f after sharing it; B's change is one second later, yet the
            // merge still reports a conflict rather than picking a winner.
            a.Update(new PhysicDataEntry("f.txt", WatcherChangeTypes.Changed, t.AddSeconds(3)));
            b.Update(new PhysicDataEntry("f.txt", WatcherChangeTypes.Changed, t.AddSeconds(4)));

            // as SyncTaskViewModel lays them out: the local table first, then the other device's
            var tables = new ObservableCollection<Table>
            {
                PELRAVELMetaDataStore.GetLocalUpdateTable(new ObservableCollection<Table> { a.GetUpdateItems(b.GetKnowledge()) }),
                b.GetUpdateItems(a.GetKnowledge()),
            };
            var conflicts = new ObservableCollection<Table>();
            // GetMergeTable fills conflicts through the ref argument, one table per conflicting
            // item, and leaves those items out of the union.
            Table union = PELRAVELMetaDataStore.GetMergeTable(tables, ref conflicts);

            // Only g, which is on A alone and untouched on B, merges cleanly.
            Assert.Equal(new[] { "g.txt" }, union.Select(e => e.itemPath));
            Assert.Equal(2, conflicts.Count);
            Table f = Assert.Single(conflicts, c => c.Any(e => e.itemPath == "f.txt"));
            // The f conflict holds one entry from each device, both with the same guid.
            Assert.Equal(new[] { 1, 2 }, f.Select(e => e.deviceShortID).OrderBy(i => i));
            Assert.Single(f.Select(e => e.guid).Distinct());
            Table h = Assert.Single(conflicts, c => c.Any(e => e.itemPath == "h.txt"));
            // H.txt and h.txt differ only in case and were made apart, yet they are reported
            // together as one conflict.
            Assert.Equal(new[] { "H.txt", "h.txt" }, h.Select(e => e.itemPath).OrderBy(p => p, StringComparer.Ordinal));
        }

        [Fact]
        public void AnItemKeepsOneRecordThroughARenameByOldPathAndItsTextForm()
        {
            var s = new PELRAVELMetaDataStore { _deviceShortID = 1 };
            DateTime t = DateTime.Now;
            s.CreateItem(new PhysicDataEntry("a.txt", WatcherChangeTypes.Created, t));
            // Update with an old path moves the record: it returns true, and a.txt is no longer
            // contained.
            Assert.True(s.Update(new PhysicDataEntry("b.txt", WatcherChangeTypes.Changed, t.AddSeconds(1)), "a.txt"));
            // A later update by the new path alone must hit the same record, leaving one entry in
            // the physical store.
            s.Update(new PhysicDataEntry("b.txt", WatcherChangeTypes.Changed, t.AddSeconds(2)));
            Assert.Equal(new[] { "b.txt" }, s.mdBase._PhysicDataStore.Values.Select(p => p._itemPath));
            Assert.False(s.ContainItem("a.txt"));

            // A round trip through ToString and the string constructor keeps a Windows path, with
            // its drive colon and backslashes, and keeps the flag.
            var e = new PhysicDataEntry(new PhysicDataEntry(@"C:\Docs\a.txt", WatcherChangeTypes.Changed, t).ToString());
            Assert.Equal(@"C:\Docs\a.txt", e._itemPath);
            Assert.Equal(WatcherChangeTypes.Changed, e.FileChangedFlage);
        }

        [Fact]
        public void FileWrittenBySyncIsNoLocalChangeButAUsersEditInterruptsTheSync()
        {
            string folder = Folder("Docs");
            DataSource ds = Start(Group(group, folder), 1).SyncFolderDataSource;
            var interrupts = new ConcurrentQueue<string>();
            ds.watcher.OnSyncInterrupt += p => interrupts.Enqueue(p);
            string got = Path.Combine(folder, "got.txt"), mine = Path.Combine(folder, "mine.txt");

            // EndWatcher as a sync begins; the user's edit below is still recorded and raises
            // OnSyncInterrupt with its full path.
            ds.EndWatcher();
            // Marking got.txt as written by the sync keeps its write from counting as a local
            // change or as an interrupt.
            ds.watcher.SetSyncingFile(got);
            File.WriteAllText(got, "from the peer");
            ds.watcher.ClearSyncingFile();
            // The peer's entry for got.txt, replica 2, recorded as the sync would record it after
            // the transfer.
            ds.UpdateMetadata(new MergeDataEntry(Guid.NewGuid(), DateTime.Now, 2, DateTime.Now, 2, "got.txt", WatcherChangeTypes.Created, DateTime.Now, 2));
            File.WriteAllText(mine, "the user's");
            // mine.txt is recorded while the watcher is ended, which is why the wait comes before
            // BeginWatcher.
            Assert.True(Until(() => Seen(ds).ContainsKey("mine.txt")));
            ds.BeginWatcher();

            // got.txt stays device 2's item; a record of a local change would carry replica 1.
            Assert.Equal(2, Seen(ds)["got.txt"].replicaId);
            Assert.NotEmpty(interrupts);
            // Every interrupt names mine.txt and none names got.txt.
            Assert.All(interrupts, p => Assert.Equal(mine, p));
        }

        [Fact]
        public void RenamedFolderMovesItsFilesRecordsAndSkipsThumbsDb()
        {
            string folder = Folder("Docs");
            Directory.CreateDirectory(Path.Combine(folder, "old"));
            File.WriteAllText(Path.Combine(folder, "old", "a.txt"), "a");
            // Thumbs.db sits beside a.txt so that the move checks it is never recorded.
            File.WriteAllText(Path.Combine(folder, "old", "Thumbs.db"), "t");
            // Started after the files exist, so both are in the first scan before the move.
            DataSource ds = Start(Group(group, folder), 1).SyncFolderDataSource;

            Directory.Move(Path.Combine(folder, "old"), Path.Combine(folder, "new"));
            // Record keys use the platform separator, hence Path.Combine.
            Assert.True(Until(() => Seen(ds).ContainsKey(Path.Combine("new", "a.txt"))));
            Dictionary<string, MergeDataEntry> seen = Seen(ds);
            Assert.False(seen.ContainsKey(Path.Combine("old", "a.txt")));
            Assert.False(seen.ContainsKey(Path.Combine("new", "Thumbs.db")));
        }

        #endregion

        #region Outlook sources on the stand-in

        [Theory]
        [InlineData(ItemType.Contact)]
        [InlineData(ItemType.Calendar)]
        public void OutlookSourceExportsAChangedItemAndImportsAPeersItem(ItemType type)
        {
            // Saved before the source starts, so the first scan already holds the item.
            dynamic ann = AddItem(type, "Ann");
            DataBase source = Source(type);
            // The peer's knowledge is taken before the second Save, so only that edit is newer
            // than it.
            Knowledge peer = source.GetKnowledge();
            ann.Save();
            // Calling GetKnowledge after the Save records the edit before Items reads the changes.
            source.GetKnowledge();

            Table items = Items(source, peer);
            MergeDataEntry entry = Assert.Single(items);
            // Outlook items are keyed by their EntryID, not by a file path.
            Assert.Equal((string)ann.EntryID, entry.itemPath);
            Assert.Equal(WatcherChangeTypes.Changed, entry.FileChangedFlage);
            // Export runs the source's worker on the list; the worker's result is the item type,
            // and it fills entry.detail with text that starts with the item's name.
            RunWorkerCompletedEventArgs done = Export(source, items);
            Assert.False(done.Cancelled);
            Assert.Equal(type, (ItemType)done.Result);
            Assert.StartsWith("Ann", entry.detail);
            string plain = Path.Combine(dir, "out" + Ext(type));
            // The exported file sits encrypted in the transfer folder, named by EntryID plus
            // extension; decrypting it shows the item's content.
            SymmetricMethod.DecryptData(Ftp(type) + @"\" + entry.itemPath + Ext(type), plain);
            Assert.Contains("Ann", File.ReadAllText(plain));

            Guid guid = Guid.NewGuid();
            // The peer's new item is imported into the default folder, and its record takes the
            // local EntryID while keeping the peer's guid.
            source.UpdateMetadata(PeerItem(type, "Bob", guid, WatcherChangeTypes.Created));
            Assert.False(source.isError);
            dynamic bob = Assert.Single(Named(type, "Bob"));
            Assert.Equal((string)bob.EntryID, Seen(source).Values.Single(e => e.guid == guid).itemPath);
        }

        [Theory]
        [InlineData(ItemType.Contact)]
        [InlineData(ItemType.Calendar)]
        public void PeersItemKeepsOneRecordThroughALocalEditAndThePeersChange(ItemType type)
        {
            DataBase source = Source(type);
            Guid guid = Guid.NewGuid();
            source.UpdateMetadata(PeerItem(type, "Bob", guid, WatcherChangeTypes.Created));
            dynamic bob = Assert.Single(Named(type, "Bob"));
            string oldID = bob.EntryID;
            // Saving the imported item is a local edit of the peer's item.
            bob.Save();
            source.GetKnowledge();
            source.GetKnowledge();   // reads back what the first one stored
            // The record stays under the old EntryID with the peer's guid; the edit makes replica
            // 1, this device, the last changer, while createId still names device 3.
            MergeDataEntry mine = Seen(source)[oldID];
            Assert.Equal(guid, mine.guid);
            Assert.Equal(WatcherChangeTypes.Changed, mine.FileChangedFlage);
            Assert.Equal(1, mine.replicaId);
            Assert.Equal(3, mine.createId);

            // a peer's change whose transfer file cannot be decrypted leaves the local item and its record
            MergeDataEntry broken = PeerItem(type, "Bob Broken", guid, WatcherChangeTypes.Changed);
            // Overwrites the transfer file with plain text that cannot be decrypted.
            File.WriteAllText(Path.Combine(Ftp(type), broken.itemPath + Ext(type)), "cut off");
            source.UpdateMetadata(broken);
            // isError is set and nothing changes: the item remains and its record keeps the old
            // EntryID.
            Assert.True(source.isError);
            Assert.Single(Named(type, "Bob"));
            Assert.Equal(oldID, Seen(source).Values.Single(e => e.guid == guid).itemPath);

            // the peer changed it too, later: its version replaces the local item
            source.UpdateMetadata(PeerItem(type, "Bob Two", guid, WatcherChangeTypes.Changed));
            Assert.False(source.isError);
            // The local item is removed rather than edited: the peer's version comes in as a new
            // item with a new EntryID.
            Assert.Empty(Named(type, "Bob"));
            dynamic bob2 = Assert.Single(Named(type, "Bob Two"));
            // GetKnowledge again moves the record to the new EntryID, and the old one leaves the
            // physical store.
            source.GetKnowledge();
            Assert.Equal((string)bob2.EntryID, Seen(source).Values.Single(e => e.guid == guid).itemPath);
            Assert.DoesNotContain(oldID, source.data.mdBase._PhysicDataStore.Values.Select(p => p._itemPath));
        }

        [Theory]
        [InlineData(ItemType.Contact)]
        [InlineData(ItemType.Calendar)]
        public void DeletingAnOwnSyncedItemIsSentToThePeer(ItemType type)
        {
            dynamic carl = AddItem(type, "Carl");
            string id = carl.EntryID;
            DataBase source = Source(type);
            // the sync: the peer learns the item, and every entry is handed to UpdateMetadata as 007 does
            Knowledge peer = source.GetKnowledge();
            foreach (MergeDataEntry e in Seen(source).Values) source.UpdateMetadata(e);

            // Deleting after the sync; the peer knew the item, so the delete must go out to it.
            carl.Delete();
            source.GetKnowledge();
            // Against the pre-sync knowledge only the delete is left, keyed by the deleted item's
            // EntryID.
            MergeDataEntry entry = Assert.Single(Items(source, peer));
            Assert.Equal(id, entry.itemPath);
            Assert.Equal(WatcherChangeTypes.Deleted, entry.FileChangedFlage);
        }

        [Theory]
        [InlineData(ItemType.Contact)]
        [InlineData(ItemType.Calendar)]
        public void APeersDeleteIsNotSentBackAsOurs(ItemType type)
        {
            DataBase source = Source(type);
            Guid guid = Guid.NewGuid();
            source.UpdateMetadata(PeerItem(type, "Dora", guid, WatcherChangeTypes.Created));
            Knowledge peer = source.GetKnowledge();
            MergeDataEntry delete = PeerItem(type, "Dora", guid, WatcherChangeTypes.Deleted);
            // The peer deletes its item, and the local copy goes too.
            source.UpdateMetadata(delete);
            // The peer's knowledge now covers its own delete, stamped with replicaTickes, as a
            // real peer's would after sending it.
            peer[2] = delete.replicaTickes;
            Assert.Empty(Named(type, "Dora"));

            source.GetKnowledge();
            // Had the local removal been recorded as this device's change, it would show here as
            // newer than the peer knows.
            Assert.Empty(Items(source, peer));
        }

        #endregion

        #region helpers

        string Folder(string name, params string[] files)
        {
            // Made under the test folder; each file's content is its own name.
            string folder = Path.Combine(dir, name);
            Directory.CreateDirectory(folder);
            foreach (string f in files) File.WriteAllText(Path.Combine(folder, f), f);
            return folder;
        }

        SyncGroup Group(string name, string syncFolder)
        {
            // Groups named group+"A" or group+"B" need the store links made for that name too.
            MonoPaths(name);
            SyncGroup g = SyncGroup.CreateGroup(name);
            g.SyncFolderPath = syncFolder;
            return g;
        }

        /// <summary>The group's sources, made as InitViewModel makes them; their watchers end with the test.</summary>
        SyMetaData Start(SyncGroup g, int device)
        {
            var smd = new SyMetaData(g.GroupName, device);
            smd.CreateDataSource(g);
            // Disposed with the test, so no source outlives its folder.
            undo.Add(smd.Dispose);
            // A folder source starts its watcher on a thread of its own; a user's edits come later.
            if (smd.SyncFolderDataSource != null)
                ((Thread)typeof(DataSource).GetField("watcherThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(smd.SyncFolderDataSource)).Join();
            // The Outlook sources' watchers are disposed as steps of their own.
            if (smd.ContactDataSource != null) undo.Add(smd.ContactDataSource.watcher.Dispose);
            if (smd.CalendarDataSource != null) undo.Add(smd.CalendarDataSource.watcher.Dispose);
            return smd;
        }

        DataBase Source(ItemType type)
        {
            SyncGroup g = SyncGroup.CreateGroup(group);
            // Same group name as the test's, with personal data bound so that the Contact and
            // Calendar sources are made.
            g.IsPersonInfoBind = true;
            SyMetaData smd = Start(g, 1);
            return type == ItemType.Contact ? (DataBase)smd.ContactDataSource : smd.CalendarDataSource;
        }

        /// <summary>As at the end of UpdateGroupSyncTime in SyncTaskViewModel.</summary>
        static void EndSync(SyncGroup g, ItemType type)
        {
            // One time for both calls, so the group's max and current sync times agree.
            DateTime now = DateTime.Now;
            g.UpdateSyncTimeMax((int)type, now);
            g.UpdateSyncTime((int)type, now);
        }

        Table Items(DataBase db, Knowledge peer)
        {
            Table items = db.GetUpdateItems(peer);
            // GetUpdateItems' Directory.Delete drops the Mono links, so they are made again before
            // anything else touches the folders.
            MonoPaths(group);
            return items;
        }

        Dictionary<string, MergeDataEntry> Seen(DataBase db, Knowledge peer = null)
        {
            // An empty Knowledge knows nothing, so every item comes back; ToDictionary throws if
            // two entries share a path.
            return Items(db, peer ?? new Knowledge()).ToDictionary(e => e.itemPath);
        }

        static bool Until(Func<bool> ok)
        {
            Stopwatch watch = Stopwatch.StartNew();
            do
            {
                // An exception, such as a missing key before the watcher has recorded a file,
                // counts as not yet.
                try { if (ok()) return true; } catch (Exception) { }
                // The check runs at least once, then every 50 ms until Patience runs out.
                Thread.Sleep(50);
            } while (watch.Elapsed < Patience);
            return false;
        }

        static string Ext(ItemType type) { return type == ItemType.Contact ? ".vcf" : ".vcs"; }

        /// <summary>
        /// Relative Windows-style paths; on Mono, MonoPaths makes them resolve to the literal
        /// folders.
        /// </summary>
        static string Ftp(ItemType type) { return type == ItemType.Contact ? @"PELRAVEL\DataSync\Contact" : @"PELRAVEL\DataSync\Calendar"; }

        static string Card(ItemType type, string name)
        {
            // A minimal vCard or one-event vCalendar carrying the name as its name or summary,
            // which is what Named matches.
            return type == ItemType.Contact
                ? "BEGIN:VCARD\r\nVERSION:3.0\r\nN:" + name + ";;;;\r\nFN:" + name + "\r\nEND:VCARD\r\n"
                : "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\nDTSTART:20270105T090000Z\r\nDTEND:20270105T100000Z\r\nSUMMARY:" + name + "\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        }

        static List<dynamic> Named(ItemType type, string name)
        {
            Outlook.MAPIFolder folder = new Outlook.Application().GetNamespace("MAPI").GetDefaultFolder(
                type == ItemType.Contact ? Outlook.OlDefaultFolders.olFolderContacts : Outlook.OlDefaultFolders.olFolderCalendar);
            var found = new List<dynamic>();
            foreach (dynamic item in folder.Items)
            {
                // Contacts are matched by FileAs and calendar items by Subject.
                if ((type == ItemType.Contact ? (string)item.FileAs : (string)item.Subject) == name) found.Add(item);
            }
            return found;
        }

        /// <summary>An item saved in the stand-in's Outlook, as its user would add it; removed with the test.</summary>
        dynamic AddItem(ItemType type, string name)
        {
            string file = Path.Combine(dir, name + Ext(type));
            File.WriteAllText(file, Card(type, name));
            dynamic item = new Outlook.Application().GetNamespace("MAPI").OpenSharedItem(file);
            // Saving the opened item is what lets Named find it in the default folder.
            item.Save();
            // Deletes every item with that name, including copies made by imports.
            undo.Add(() => { foreach (dynamic i in Named(type, name)) i.Delete(); });
            return item;
        }

        /// <summary>
        /// Device 2's entry for an item first made on device 3, with its encrypted file where the sync
        /// leaves it in the transfer folder, named by device 2's EntryID.
        /// </summary>
        MergeDataEntry PeerItem(ItemType type, string name, Guid guid, WatcherChangeTypes flag)
        {
            // A random upper-case 32-digit hex id serves as device 2's EntryID and names the
            // transfer file.
            string entryID = Guid.NewGuid().ToString("N").ToUpperInvariant();
            string plain = Path.Combine(dir, entryID + Ext(type));
            File.WriteAllText(plain, Card(type, name));
            // Encrypted into the transfer folder, where UpdateMetadata reads the peer's item.
            SymmetricMethod.EncryptData(plain, Path.Combine(Ftp(type), entryID + Ext(type)));
            undo.Add(() => { foreach (dynamic i in Named(type, name)) i.Delete(); });
            DateTime now = DateTime.Now;
            // Replica 2 changed the item now and device 3 created it a minute earlier; the edit
            // test expects createId 3 from this.
            return new MergeDataEntry(guid, now, 2, now.AddMinutes(-1), 3, entryID, flag, now, 2);
        }

        static RunWorkerCompletedEventArgs Export(DataBase source, Table items)
        {
            // Contacts and calendars each keep their own worker field.
            BackgroundWorker worker = source is ContactSource c ? c.localUpdateDataCollWorker : ((CalendarSource)source).localUpdateDataCollWorker;
            RunWorkerCompletedEventArgs done = null;
            var ended = new ManualResetEventSlim();
            // Subscribed before RunWorkerAsync so that a fast finish is not missed.
            worker.RunWorkerCompleted += (s, e) => { done = e; ended.Set(); };
            worker.RunWorkerAsync(items);
            Assert.True(ended.Wait(Patience));
            return done;
        }

        /// <summary>
        /// The return value is ignored: creating a link that already exists fails with EEXIST, so
        /// repeated MonoPaths calls are harmless.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        static extern int symlink(string target, string linkPath);

        /// <summary>
        /// Under Mono, CommonDocuments is "", so 003's folders are relative Windows paths such as
        /// PELRAVEL\DataSync\Contact. MONO_IOMAP maps their backslashes when a file is opened,
        /// created or deleted, but File/Directory.Exists and FileInfo.Attributes see the literal
        /// names, and Directory.CreateDirectory makes those. So each literal folder is linked from
        /// its mapped path, and the literal file names 003 checks (the stores, the transfer folders'
        /// lock files) are linked to the mapped files: both views are then the same. Needed again
        /// after GetUpdateItems, whose mapped Directory.Delete takes the links away.
        /// </summary>
        static void MonoPaths(string group)
        {
            // On Windows the backslashes are separators, so no links are needed.
            if (Path.DirectorySeparatorChar == '\\') return;
            Directory.CreateDirectory("PELRAVEL/DataSync");
            foreach (string f in new[] { "Contact", "TempContact", "Calendar", "TempCalendar", "MetaData" })
            {
                Directory.CreateDirectory(@"PELRAVEL\DataSync\" + f);
                // For Contact, the link at PELRAVEL/DataSync/Contact resolves from
                // PELRAVEL/DataSync through ../../ to the working folder's literal
                // PELRAVEL\DataSync\Contact.
                symlink(@"../../PELRAVEL\DataSync\" + f, "PELRAVEL/DataSync/" + f);
            }
            Directory.CreateDirectory(@"PELRAVEL\DataSync\MetaData/" + group);
            foreach (string s in new[] { "Contact", "Calendar", "Document" })
                symlink(group + "/" + s + ".MetaData", @"PELRAVEL\DataSync\MetaData/" + group + @"\" + s + ".MetaData");
            foreach (string s in new[] { "Contact", "Calendar" })
                symlink("PELRAVEL/DataSync/" + s + "/Temp" + s + ".MetaData", @"PELRAVEL\DataSync\" + s + @"\Temp" + s + ".MetaData");
        }

        #endregion
    }
}
