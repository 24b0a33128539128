using SyncMetaData.Metadata;
using SyncModel;
using SyncViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Xunit;

namespace SyncTests
{
    public class ViewModelTests
    {
        const int Server = 11, Client = 22;

        static MergeDataEntry Entry(int device, int minute)
        {
            return new MergeDataEntry(Guid.NewGuid(), DateTime.Now, device, DateTime.Now, device, "a.txt", WatcherChangeTypes.Changed, new DateTime(2026, 1, 1, 12, minute, 0), device);
        }

        static ConflictItem Row(SyncPolicy policy, params MergeDataEntry[] entries)
        {
            var conflict = new ObservableCollection<ObservableCollection<MergeDataEntry>> { new ObservableCollection<MergeDataEntry>(entries) };
            var table = new ConflictTable(new List<int> { Server, Client }, conflict, policy, SyncNetWork.ItemType.Calendar);
            Assert.Equal("Calendar", table.TaskName);
            return table.ConflictItemCol[0];
        }

        [Fact]
        public void ConflictRowsPreselectTheWinnerOfTheGroupsPolicy()
        {
            Assert.Equal(Server, Row(SyncPolicy.LocalPriority, Entry(Server, 1), Entry(Client, 2)).SelectedEntry.shortID);
            Assert.Equal(Client, Row(SyncPolicy.ServerPriority, Entry(Server, 2), Entry(Client, 1)).SelectedEntry.shortID);
            Assert.Equal(Client, Row(SyncPolicy.AskMe, Entry(Server, 1), Entry(Client, 2)).SelectedEntry.shortID);
        }

        [Fact]
        public void PriorityPreselectsPastAnEmptySlotAndLeavesTheRowOpenWithoutItsDevice()
        {
            ConflictItem row = Row(SyncPolicy.ServerPriority, Entry(Client, 1));
            Assert.Null(row.MergeDataEntryCol[0]);
            Assert.Equal(Client, row.SelectedEntry.shortID);
            Assert.Null(Row(SyncPolicy.LocalPriority, Entry(Client, 1)).SelectedEntry);
        }
    }
}
