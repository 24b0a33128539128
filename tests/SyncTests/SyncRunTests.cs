using SyncLauncherLibrary;
using SyncMetaData;
using SyncModel;
using SyncModel.Client;
using SyncModel.Server;
using SyncNetWork;
using SyncNetWork.Client;
using SyncNetWork.Server;
using SyncViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

using ClientPage = SyncViewModel.Client.MainPageViewModel;
using ServerPage = SyncViewModel.Server.MainPageViewModel;

namespace SyncTests
{
    /// <summary>
    /// Sync runs between the server's and the client's main page view models in one process, on
    /// loopback, over real network objects, metadata and temporary folders.
    /// </summary>
    public class SyncRunTests
    {
        static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

        static SyncRunTests()
        {
            Environment.SetEnvironmentVariable(NetworkInterfaceHelper.BroadcastSetting, "127.0.0.1");
        }

        /// <summary>
        /// After a first run, a run from the server brings each side's new file across, returns
        /// the file changed on both sides as a conflict and makes each side's deletion on the other.
        /// The server shows the deletion it is to make; the client, not notified of deletes,
        /// declines the server's delete table with M15.
        /// </summary>
        [Fact]
        public void ServerStartedRunCarriesNewFilesTheConflictAndTheDeletions()
        {
            using (var pair = new SyncPair())
            {
                pair.ClientNotifiesOnDelete = false;
                pair.FirstRunAndChanges();
                var answers = new List<bool>();
                pair.ServerNet.RecieveM15Event += (s, e) => answers.Add(e.IsOK);
                var shown = new List<string>();
                pair.Server.syncTaskViewModel.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "IsShowDeleteTable" && pair.Server.syncTaskViewModel.IsShowDeleteTable)
                        shown.AddRange(pair.Server.syncTaskViewModel.LocalDeleteTableCol.SelectMany(t => t.DeleteItemPathCol));
                };

                pair.RunFromServer();

                pair.AssertSecondRun(pair.Server.ConflictTableCol);
                Assert.Equal(new[] { false }, answers);
                Assert.Equal(new[] { "c.avi" }, shown);
            }
        }

        /// <summary>
        /// The same run from the client. The server, notified of deletes, takes the client's
        /// delete table (M13, M14, M20) and answers M15.
        /// </summary>
        [Fact]
        public void ClientStartedRunCarriesNewFilesTheConflictAndTheDeletions()
        {
            using (var pair = new SyncPair())
            {
                pair.FirstRunAndChanges();
                var answers = new List<bool>();
                var taken = new List<string>();
                pair.ClientNet.RecieveM15Event += (s, e) =>
                {
                    answers.Add(e.IsOK);
                    taken.AddRange(pair.Server.syncTaskViewModel.syncDeviceCol.Single().DestDeleteTableCol.SelectMany(t => t.DeleteMergeEntryCol).Select(m => m.itemPath));
                };
                var shown = new List<string>();
                pair.ClientView.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "IsShowDeleteTable" && pair.ClientView.IsShowDeleteTable)
                        shown.AddRange(pair.ClientView.LocalDeleteTableCol.SelectMany(t => t.DeleteItemPathCol));
                };

                pair.RunFromClient();

                pair.AssertSecondRun(pair.ClientView.ConflictTableCol);
                Assert.Equal(new[] { true }, answers);
                Assert.Equal(new[] { "c.avi" }, taken);
                Assert.Equal(new[] { "a.jpg" }, shown);
            }
        }

        /// <summary>
        /// A request to sync, with or without the group's password, fails when one of the
        /// devices of the run does not take it, though the last one does.
        /// </summary>
        [Fact]
        public void ServerRunFailsWhenADeviceDoesNotTakeTheRequest()
        {
            foreach (bool password in new[] { false, true })
            {
                using (var pair = new SyncPair())
                {
                    pair.Start();
                    var sync = pair.Server.syncTaskViewModel;
                    sync.SyGroup = pair.Group;
                    sync.syncDeviceCol.Add(new SyncViewModel.Server.SyncTaskDeviceServer(SyncDevice.CreateDevice(Guid.NewGuid(), PlatformType.NotebookPBDui)));
                    sync.syncDeviceCol.Add(new SyncViewModel.Server.SyncTaskDeviceServer(pair.Group.GetDeviceByGuid(pair.ClientID)));

                    if (password)
                        pair.Server.PsOkCMD.Execute(null);
                    else
                        sync.SendSyncRequest();

                    Assert.True(pair.Server.IsClientConfFail);
                    Assert.Equal(SyncTaskState.None, sync.CurSyncTaskState);
                }
            }
        }

        /// <summary>
        /// The client asks for its contacts, but the server's group has no person-info binding:
        /// the server's run fails at its setup and tells the devices nothing more.
        /// </summary>
        [Fact]
        public void ServerRunStopsAtAFailedSetup()
        {
            using (var pair = new SyncPair())
            {
                pair.Start();
                pair.Client.IsContactSync = true;
                var answered = new ManualResetEvent(false);
                pair.ServerNet.RecieveClientConfEvent += (s, e) => answered.Set();

                pair.Server.SyncCommand.Execute(null);

                Assert.True(answered.WaitOne(Patience), "the client did not answer");
                Assert.True(pair.Server.IsClientConfFail);
                Assert.Equal(SyncTaskCollectDataState.Idle, pair.Server.syncTaskViewModel.syncDeviceCol.Single().CurSyncTaskCollectDataState);
            }
        }

        /// <summary>
        /// The client's contacts and calendar are its own: its metadata has their sources, which
        /// CreateLocalDataSourceCol needs when they are switched on.
        /// </summary>
        [Fact]
        public void ClientMetaDataHasItsContactsAndCalendar()
        {
            using (var pair = new SyncPair())
            {
                pair.MakeClient();

                Assert.NotNull(pair.ClientData.ContactDataSource);
                Assert.NotNull(pair.ClientData.CalendarDataSource);
            }
        }

        static void WaitFor(Func<bool> condition, string what)
        {
            DateTime end = DateTime.Now + Patience;
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        [DllImport("libc", SetLastError = true)]
        static extern int creat(string path, int mode);

        [DllImport("libc")]
        static extern int close(int fd);

        /// <summary>
        /// The two programs' halves. Their WorkSpaceViewModels hand over to the UI thread when they
        /// start, which Mono's Dispatcher cannot do, so the few lines of theirs that join the
        /// network to the main pages are followed here as written.
        /// </summary>
        sealed class SyncPair : IDisposable
        {
            // Music, photo, video and documents: the conflict table is made once each has one.
            const int Kinds = 4;
            public readonly Guid ServerID = Guid.NewGuid(), ClientID = Guid.NewGuid();
            readonly string root = TestFolders.Make();
            readonly string oldDirectory = Environment.CurrentDirectory;
            public bool ClientNotifiesOnDelete = true;
            public ServerNetWork ServerNet;
            public ClientNetWork ClientNet;
            public SyncGroup Group;
            public ClientModel Client;
            public SyMetaData ServerData, ClientData;
            public ServerPage Server;
            public ClientPage ClientView;

            public SyncPair()
            {
                // Common Documents is empty under Mono, so the metadata goes below the current
                // folder; its forward-slash folders are made first (see LAYOUT.md).
                Environment.CurrentDirectory = root;
                foreach (string d in new[] { "PELRAVEL/DataSync/MetaData/Family", "PELRAVEL/DataSync/MetaData/FamilyClient", "PELRAVEL/DataSync/Temp" })
                    Directory.CreateDirectory(d);
                // The Outlook sources' watchers set the attributes of their lock files by a
                // backslash path, which MONO_IOMAP does not map: they are made under that name.
                if (Path.DirectorySeparatorChar == '/')
                {
                    foreach (string kind in new[] { "Contact", "Calendar" })
                        close(creat(@"PELRAVEL\DataSync\" + kind + @"\Temp" + kind + ".MetaData", 0x1b6));
                }
                foreach (string kind in new[] { "Music", "Photo", "Video", "Docs" })
                {
                    Directory.CreateDirectory(ServerDir(kind));
                    Directory.CreateDirectory(ClientDir(kind));
                }
            }

            string ServerDir(string kind) { return Path.Combine(root, "server", kind); }
            string ClientDir(string kind) { return Path.Combine(root, "client", kind); }
            void Write(string side, string file, string text) { File.WriteAllText(Path.Combine(root, side, file), text); }
            string Read(string side, string file) { return File.ReadAllText(Path.Combine(root, side, file)); }
            bool Exists(string side, string file) { return File.Exists(Path.Combine(root, side, file)); }

            /// <summary>
            /// A first run, from the client, shares a document, a photo and a video. Then each side
            /// gets a new song, both edit the document, the server deletes the photo and the client
            /// the video, and both watchers record it. Each kind has at most one file moving each
            /// way: a watcher takes a late event of one synced file for a user's change once the
            /// run has moved on to the next.
            /// </summary>
            public void FirstRunAndChanges()
            {
                Write("client", "Docs/note.txt", "first");
                Write("server", "Photo/a.jpg", "deleted on the server");
                Write("client", "Video/c.avi", "deleted on the client");
                Start();
                RunFromClient();
                Assert.Equal("first", Read("server", "Docs/note.txt"));
                Assert.Equal("deleted on the server", Read("client", "Photo/a.jpg"));
                Assert.Equal("deleted on the client", Read("server", "Video/c.avi"));

                // The watcher takes a change to the last synced file within a second of the run
                // for the run's own.
                Thread.Sleep(1100);
                Write("server", "Music/server.mp3", "from the server");
                Write("client", "Music/client.mp3", "from the client");
                Write("server", "Docs/note.txt", "server edit");
                Write("client", "Docs/note.txt", "client edit");
                File.Delete(Path.Combine(ServerDir("Photo"), "a.jpg"));
                File.Delete(Path.Combine(ClientDir("Video"), "c.avi"));
                WaitFor(() => Recorded(ServerData, ServerData.PhotoDataSource) && Recorded(ClientData, ClientData.VideoDataSource), "the watchers");
            }

            static bool Recorded(SyMetaData data, DataSource deletedFrom)
            {
                Func<DataSource, IEnumerable<SyncMetaData.Metadata.PhysicDataEntry>> files = d => d.data.mdBase._PhysicDataStore.Values;
                return files(data.MusicDataSource).Count() == 1
                    && files(data.SyncFolderDataSource).Single().FileChangedFlage == WatcherChangeTypes.Changed
                    && files(deletedFrom).Single().FileChangedFlage == WatcherChangeTypes.Deleted;
            }

            public void AssertSecondRun(IEnumerable<ConflictTable> conflicts)
            {
                Assert.Equal("from the server", Read("client", "Music/server.mp3"));
                Assert.Equal("from the client", Read("server", "Music/client.mp3"));
                ConflictItem conflict = conflicts.Single().ConflictItemCol.Single();
                Assert.Equal("note.txt", conflict.SelectedEntry.mde.itemPath);
                Assert.Equal(2, conflict.MergeDataEntryCol.Count(c => c != null));
                Assert.Equal(Read("server", "Docs/note.txt"), Read("client", "Docs/note.txt"));
                Assert.False(Exists("client", "Photo/a.jpg"));
                Assert.False(Exists("server", "Video/c.avi"));
            }

            /// <summary>
            /// The client's model and, as InitViewModel makes it, its metadata. Both halves share
            /// this process's current folder, so the client's metadata gets its own group folder.
            /// </summary>
            public void MakeClient()
            {
                Client = new ClientModel(Path.Combine(root, "Device.xml"), Path.Combine(root, "Config.xml"));
                Client.MusicPath = ClientDir("Music");
                Client.PhotoPath = ClientDir("Photo");
                Client.VideoPath = ClientDir("Video");
                Client.SyncFolderPath = ClientDir("Docs");
                Client.GroupName = "Family";
                Client.DeviceName = "Laptop";
                Client.NotifyOnDelete = ClientNotifiesOnDelete;
                Client.Server = SyncDevice.CreateDevice(ServerID, PlatformType.DoNetServer);
                ClientData = new SyMetaData("FamilyClient", BitConverter.ToInt32(ClientID.ToByteArray(), 12));
                ClientData.CreateDataSource(Client);
            }

            public void Start()
            {
                Group = SyncGroup.CreateGroup("Family");
                Group.MusicPath = ServerDir("Music");
                Group.PhotoPath = ServerDir("Photo");
                Group.VideoPath = ServerDir("Video");
                Group.SyncFolderPath = ServerDir("Docs");
                Group.NotifyOnDelete = true;
                Group.shortID = BitConverter.ToInt32(ServerID.ToByteArray(), 12);
                SyncDevice laptop = SyncDevice.CreateDevice(ClientID, PlatformType.NotebookPBDui);
                laptop.MachineName = "Laptop";
                Group.AddDevice(laptop);
                var serverModel = new ServerModel(Path.Combine(root, "Group"), Path.Combine(root, "Config"));
                serverModel.AddGroup(Group);
                ServerData = new SyMetaData("Family", Group.shortID);
                ServerData.CreateDataSource(Group);
                MakeClient();

                ServerNet = new ServerNetWork(ServerID, 64, 0);
                SyncViewModel.Server.WorkSpaceViewModel.serverNetWork = ServerNet;
                ServerNet.RecieveClientConfEvent += ServerReceivesC41;
                ServerNet.RecieveClientStateEvent += ServerReceivesC32;
                Server = new ServerPage(serverModel);
                Server.OnTryGetMetaData += (string name, out SyMetaData data) => { data = ServerData; };
                Server.CurGroupViewModel.Devices.Single().IsSelectedForSync = true;
                // The server PC runs first, as in NetWorkTests, so that only the client's
                // broadcast opens the session.
                ServerNet.Start();

                ClientNet = new ClientNetWork(ClientID, (byte)PlatformType.NotebookPBDui, 1);
                SyncViewModel.Client.WorkSpaceViewModel.clientNetWork = ClientNet;
                ClientNet.homeMusicPath = Client.MusicPath;
                ClientNet.homePhotoPath = Client.PhotoPath;
                ClientNet.homeVideoPath = Client.VideoPath;
                ClientNet.homeFolderPath = Client.SyncFolderPath;
                var online = new ManualResetEvent(false);
                ClientNet.ReceiveQuestion += (s, e) => ClientNet.SendGroupAndDeviceName(e.AuthGuid, Client.GroupName, Client.DeviceName);
                ClientNet.AuthCompletedEvent += (s, e) => { if (e.AuthSucces) online.Set(); };
                ClientNet.RecieveServerSyncRequesEvent += ClientReceivesS41;
                ClientNet.RecieveServerConfEvent += (s, e) => ClientView.LocalSyncMetaData = ClientData;
                ClientView = new ClientPage(Client);
                ClientView.OnGetMetaData += (out SyMetaData data) => { data = ClientData; };

                ClientNet.Start();
                Assert.True(online.WaitOne(Patience), "the client did not come online");
            }

            /// <summary>
            /// Server WorkSpaceViewModel.serverNetWork_RecieveClientConfEvent: C41 answers a sync
            /// the server asked for.
            /// </summary>
            void ServerReceivesC41(object sender, RecieveSyncRequestEventArgs e)
            {
                SyncTaskDevice device = Server.syncTaskViewModel.getSyncTaskDeviceByGUID(e.guid);
                device.IsContactSync = e.IsContactSync;
                device.IsCalendarSync = e.IsCalendarSync;
                device.IsMyFavoriteSync = e.IsMyFavoriteSync;
                device.IsMusicSync = e.IsMusicSync;
                device.IsPhotoSync = e.IsPhotoSync;
                device.IsVideoSync = e.IsVideoSync;
                device.IsSyncFolderSync = e.IsSyncFolderSync;
                ServerNet.CreateFtp(FtpFolders());
                ServerNet.SendFtpAccountAndPW(e.guid);
                Server.syncTaskViewModel.LocalSyncMetaData = ServerData;
                Server.syncTaskViewModel.SendSyncKnowledge(e.guid);
            }

            /// <summary>
            /// Server WorkSpaceViewModel.serverNetWork_RecieveClientStateEvent: C32 confirms a sync
            /// the client asked for.
            /// </summary>
            void ServerReceivesC32(object sender, MachineStateEventArgs e)
            {
                var sync = Server.syncTaskViewModel;
                SyncTaskDevice device = sync.getSyncTaskDeviceByGUID(e.guid);
                sync.LocalSyncMetaData = ServerData;
                sync.CreateLocalDataSourceCol(e.guid);
                ServerNet.CreateFtp(FtpFolders());
                ServerNet.FTPStart();
                ServerNet.SendFtpAccountAndPW(e.guid);
                device.recieveSourceUpdateTableCountEvent += sync.RecieveSourceUpdateTableCountEventHandler;
                device.updateMergeEntryEvent += sync.RecieveUpdateMergeEntryEventHandler;
                device.remoteDeleteFileRequest += sync.RecieveRemoteDeleteFileRequestEventHandler;
                device.remoteUploadFileRequest += sync.RecieveRemoteUploadFileRequestEventHandler;
            }

            Dictionary<object, string> FtpFolders()
            {
                return new Dictionary<object, string>
                {
                    { ItemType.Contact, "PELRAVEL//DataSync//Contact" },
                    { ItemType.Calendar, "PELRAVEL//DataSync//Calendar" },
                    { ItemType.MyFavorite, Environment.GetFolderPath(Environment.SpecialFolder.Favorites) },
                    { ItemType.Music, Group.MusicPath },
                    { ItemType.Picture, Group.PhotoPath },
                    { ItemType.Video, Group.VideoPath },
                    { ItemType.Document, Group.SyncFolderPath },
                };
            }

            /// <summary>
            /// Client WorkSpaceViewModel.clientNetWork_RecieveServerSyncRequesEvent: S41, the server
            /// asks for a sync.
            /// </summary>
            void ClientReceivesS41(object sender, BasicEventArgs e)
            {
                var args = new RecieveSyncRequestEventArgs(e.guid, true, Client.IsContactSync, Client.IsCalendarSync, Client.IsMyFavoriteSync,
                    Client.IsMusicSync, Client.IsPhotoSync, Client.IsVideoSync, Client.IsSyncFolderSync);
                ClientView.isSource = false;
                ClientView.LocalSyncMetaData = ClientData;
                ClientNet.SendMachineState(e.guid, true, args);
                ClientView.CurSyncServerState = SyncState.Sync;
                ClientView.CreateLocalDataSourceCol(e.guid);
            }

            /// <summary>
            /// A side's SyncCommand, the conflict hand-over, then the end of the run on both sides.
            /// </summary>
            public void RunFromServer()
            {
                Server.SyncCommand.Execute(null);
                FollowConflictHandOver(Server, () => Server.syncTaskViewModel.CurSyncTaskState == SyncTaskState.MakeSyncTable
                    && Server.syncTaskViewModel.FinalConflictTable.Count == Kinds);
                WaitFor(() => Server.CurSyncServerState == SyncState.Idle && ClientView.CurSyncTaskState == SyncTaskState.SyncComplete, "the end of the run");
                // The client's Sync is enabled again as soon as its run ends.
                var watch = System.Diagnostics.Stopwatch.StartNew();
                WaitFor(() => ClientView.CurSyncServerState == SyncState.Idle, "the client's Idle");
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), "the client was busy for " + watch.Elapsed);
            }

            public void RunFromClient()
            {
                ClientView.SyncCommand.Execute(null);
                FollowConflictHandOver(ClientView, () => ClientView.CurSyncTaskState == SyncTaskState.MakeSyncTable
                    && ClientView.FinalConflictTable.Count == Kinds);
                WaitFor(() => ClientView.CurSyncTaskState == SyncTaskState.SyncComplete && Server.CurSyncServerState == SyncState.Idle, "the end of the run");
            }

            /// <summary>
            /// When the merge and conflict tables are made, the source's page hands
            /// conflictTableComplete to the UI thread with Dispatcher.Invoke, which Mono does not
            /// implement: that method and the rest of the handler are followed here, ending with
            /// the conflict dialog's ConflictSelectOkCMD.
            /// </summary>
            static void FollowConflictHandOver(object page, Func<bool> tablesMade)
            {
                WaitFor(tablesMade, "the conflict table");
                page.GetType().GetMethod("conflictTableComplete", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, null);
                var command = (System.Windows.Input.ICommand)page.GetType().GetProperty("ConflictSelectOkCMD").GetValue(page, null);
                command.Execute(null);
            }

            public void Dispose()
            {
                if (ClientNet != null)
                    ClientNet.Stop();
                if (ServerNet != null)
                    ServerNet.Stop();
                foreach (SyMetaData data in new[] { ServerData, ClientData }.Where(d => d != null))
                {
                    data.Dispose();
                    if (data.ContactDataSource != null)
                        data.ContactDataSource.watcher.Dispose();
                    if (data.CalendarDataSource != null)
                        data.CalendarDataSource.watcher.Dispose();
                }
                Environment.CurrentDirectory = oldDirectory;
            }
        }
    }
}
