/*
 * Tests view-model behaviour of the sync program with xUnit: a client unpairing that persists to
 * the next start, a client device that reacts only to its own server's network messages, repeated
 * metadata binding, the server pairing command's group-name check, and the preselection of
 * conflict rows by policy. The client and server network objects are static fields shared by the
 * view models, so each test that uses them assigns a new one, starts it, and stops it in a finally
 * block. Entry and Row build merge entries and a one-row conflict table.
 */
using SyncMetaData.Metadata;
using SyncLauncherLibrary;
using SyncModel;
using SyncModel.Client;
using SyncModel.Server;
using SyncMetaData;
using SyncNetWork;
using SyncNetWork.Client;
using SyncViewModel;
using SyncViewModel.Client;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Xunit;

namespace SyncTests
{
    public class ViewModelTests
    {
        /// <summary>
        /// Short device IDs; Row lists Server before Client, which puts the server's entry in slot
        /// 0 and the client's in slot 1, as the last test shows.
        /// </summary>
        const int Server = 11, Client = 22;

        /// <summary>
        /// Every device field is the same device, and the file name and change type are fixed, so
        /// entries from different devices differ only in device and change time; a higher minute is
        /// a later change, e.g. minute 2 is 12:02, later than 12:01.
        /// </summary>
        static MergeDataEntry Entry(int device, int minute)
        {
            return new MergeDataEntry(Guid.NewGuid(), DateTime.Now, device, DateTime.Now, device, "a.txt", WatcherChangeTypes.Changed, new DateTime(2026, 1, 1, 12, minute, 0), device);
        }

        /// <summary>
        /// Wraps all entries as one conflict group, so the table has a single row, and checks that
        /// the task name comes from the Calendar item type.
        /// </summary>
        static ConflictItem Row(SyncPolicy policy, params MergeDataEntry[] entries)
        {
            var conflict = new ObservableCollection<ObservableCollection<MergeDataEntry>> { new ObservableCollection<MergeDataEntry>(entries) };
            var table = new ConflictTable(new List<int> { Server, Client }, conflict, policy, SyncNetWork.ItemType.Calendar);
            Assert.Equal("Calendar", table.TaskName);
            return table.ConflictItemCol[0];
        }

        /// <summary>
        /// "Remove the pairing and exit": RemoveBindCMD, then the save that the client program
        /// makes on exit (SyncView.Client.App). The next start finds no server and can pair again.
        /// </summary>
        [Fact]
        public void RemovedPairingIsGoneAtTheNextStart()
        {
            string dir = TestFolders.Make();
            string deviceFile = Path.Combine(dir, "Device.xml"), configFile = Path.Combine(dir, "Config.xml");
            var paired = new ClientModel(deviceFile, configFile);
            paired.MusicPath = paired.PhotoPath = paired.VideoPath = paired.SyncFolderPath = dir;
            paired.GroupName = "Removed" + Guid.NewGuid().ToString("N");
            paired.DeviceName = "Laptop";
            paired.Server = SyncDevice.CreateDevice(Guid.NewGuid(), PlatformType.DoNetServer);
            paired.SaveDeviceInfo();
            paired.SaveConfig();
            // Read before the test so that the finally block can put these settings back.
            string clientID = SettingHelper.GetClientID(), mac = SettingHelper.GetMacAddress();
            WorkSpaceViewModel.clientNetWork = new ClientNetWork(Guid.NewGuid(), (byte)PlatformType.NotebookPBDui, 1);
            // Started as the program starts it, so that Stop frees its ports.
            WorkSpaceViewModel.clientNetWork.Start();
            try
            {
                // A new model reading the saved files stands for the program's next start with the
                // pairing in place.
                var started = new ClientModel(deviceFile, configFile);
                new MainPageViewModel(started).RemoveBindCMD.Execute(null);
                started.SaveBack();

                // A third model read from the same files shows what a restart would see.
                Assert.Null(new ClientModel(deviceFile, configFile).Server);
                Assert.False(File.Exists(deviceFile));
            }
            finally
            {
                WorkSpaceViewModel.clientNetWork.Stop();
                SettingHelper.SetClientID(clientID);
                SettingHelper.SetMacAddress(mac);
            }
        }

        /// <summary>
        /// The client's network object is shared: M2, M3, M4 and M5 from another device leave this
        /// device's session as it was; its server's own are taken.
        /// </summary>
        [Fact]
        public void ClientDeviceTakesOnlyItsServersMessages()
        {
            Guid server = Guid.NewGuid(), other = Guid.NewGuid();
            var net = WorkSpaceViewModel.clientNetWork = new ClientNetWork(Guid.NewGuid(), (byte)PlatformType.NotebookPBDui, 1);
            var device = new SyncTaskDeviceClient(SyncDevice.CreateDevice(server, PlatformType.DoNetServer));
            // The device's handlers attach to the network object in the static field, so it has to
            // be assigned first; the test then raises events on net and counts what the device
            // does.
            device.makeRecieveEventHandler(true);
            int accepted = 0;
            device.DestUpdateTableStateOKEvent += (s, e) => accepted++;
            // Puts the device in the per-item sync state with an empty local table, the setup
            // under which the server's M4 is counted.
            device.curSyncTaskState = SyncTaskState.SyncEachItem;
            device.getLocalUpdateTable = (item, k) => new ObservableCollection<MergeDataEntry>();
            try
            {
                // Started, as the program starts it, so that Stop frees its ports.
                net.Start();
                net.RecieveM4Event(net, new BasicEventArgs(other));
                Assert.Equal(0, accepted);
                net.RecieveM4Event(net, new BasicEventArgs(server));
                Assert.Equal(1, accepted);

                // M2 and M3 from the other device must leave both the knowledge and the merge
                // collections without entries.
                net.RecieveM2Event(net, new M1M2EventArgs(other, ItemType.None, new Knowledge().ToByteArray()));
                net.RecieveM3Event(net, new ItemCountEventArgs(other, ItemType.None, 1));
                Assert.Empty(device.DestinationKnowledgeCol);
                Assert.Empty(device.DestinationMergeCol);
                // M3 from the server adds the None slot to DestinationMergeCol, which the next
                // asserts index; without it they would throw.
                net.RecieveM3Event(net, new ItemCountEventArgs(server, ItemType.None, 1));
                net.RecieveM5Event(net, new MergeDataEventArgs(other, Entry(Client, 1).ToByteArray()));
                Assert.Empty(device.DestinationMergeCol[ItemType.None]);
                net.RecieveM5Event(net, new MergeDataEventArgs(server, Entry(Client, 1).ToByteArray()));
                Assert.Single(device.DestinationMergeCol[ItemType.None]);
            }
            finally
            {
                // Detached before Stop, so that later tests using the shared network object don't
                // reach this device.
                device.removeRecieveEventHandler(true);
                net.Stop();
            }
        }

        /// <summary>
        /// The same InitViewModel binds all the server's groups, then one group: the second run
        /// does only the one group's work.
        /// </summary>
        [Fact]
        public void SecondBindingRunsOnlyItsOwnWork()
        {
            string dir = TestFolders.Make();
            var init = new InitViewModel();
            RunWorkerCompletedEventArgs done = null;
            // Each run sets the event once and WaitOne resets it, so the second wait covers only
            // the second run; done keeps the latest run's arguments.
            var completed = new AutoResetEvent(false);
            init.BindingCompleted += (s, e) => { done = e; completed.Set(); };

            init.BindingMetaData(new ServerModel(Path.Combine(dir, "Group"), Path.Combine(dir, "Config")));
            // The timeout fails the test instead of letting it hang if the background work never
            // completes.
            Assert.True(completed.WaitOne(TimeSpan.FromSeconds(30)));
            Assert.IsType<Dictionary<string, SyMetaData>>(done.Result);
            init.BindingMetaData(SyncGroup.CreateGroup("Empty"));
            Assert.True(completed.WaitOne(TimeSpan.FromSeconds(30)));

            Assert.Null(done.Error);
            Assert.IsType<SyMetaData>(done.Result);
        }

        /// <summary>
        /// The server's pairing page takes a group name only when it is a folder name, not empty.
        /// </summary>
        [Fact]
        public void PairingTakesOnlyAGroupNameThatNamesAFolder()
        {
            string dir = TestFolders.Make();
            var net = SyncViewModel.Server.WorkSpaceViewModel.serverNetWork = new SyncNetWork.Server.ServerNetWork(Guid.NewGuid(), 64, 0);
            try
            {
                net.Start();
                var page = new SyncViewModel.Server.MainPageViewModel(new ServerModel(Path.Combine(dir, "Group"), Path.Combine(dir, "Config")));
                // With a device in place, CanExecute depends only on the group name; the parameter
                // holds the group name and then the device name.
                page.matchViewModel.syncDevice = SyncDevice.CreateDevice(Guid.NewGuid(), PlatformType.NotebookPBDui);

                Assert.True(page.SendGroupInfCMD.CanExecute(new object[] { "Family", "Laptop" }));
                // A colon is not allowed in a Windows folder name.
                Assert.False(page.SendGroupInfCMD.CanExecute(new object[] { "a:b", "Laptop" }));
                Assert.False(page.SendGroupInfCMD.CanExecute(new object[] { "", "Laptop" }));
            }
            finally
            {
                net.Stop();
            }
        }

        [Fact]
        public void ConflictRowsPreselectTheWinnerOfTheGroupsPolicy()
        {
            // The change times run against each policy: LocalPriority keeps the server's entry
            // though the client's is later, and ServerPriority keeps the client's though the
            // server's is later. With AskMe the client's entry, which is also the later one, is
            // preselected.
            Assert.Equal(Server, Row(SyncPolicy.LocalPriority, Entry(Server, 1), Entry(Client, 2)).SelectedEntry.shortID);
            Assert.Equal(Client, Row(SyncPolicy.ServerPriority, Entry(Server, 2), Entry(Client, 1)).SelectedEntry.shortID);
            Assert.Equal(Client, Row(SyncPolicy.AskMe, Entry(Server, 1), Entry(Client, 2)).SelectedEntry.shortID);
        }

        [Fact]
        public void PriorityPreselectsPastAnEmptySlotAndLeavesTheRowOpenWithoutItsDevice()
        {
            ConflictItem row = Row(SyncPolicy.ServerPriority, Entry(Client, 1));
            // Only the client's entry is given, so the server's slot is empty.
            Assert.Null(row.MergeDataEntryCol[0]);
            Assert.Equal(Client, row.SelectedEntry.shortID);
            // Under LocalPriority the server's slot is the one preferred, and since it is empty,
            // nothing is preselected.
            Assert.Null(Row(SyncPolicy.LocalPriority, Entry(Client, 1)).SelectedEntry);
        }
    }
}
