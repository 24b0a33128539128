/*
 * Groups the conflicts of one sync task into a table. The constructor builds one ConflictItem per
 * conflict entry list, all sharing the same device ID order and policy, and takes a translated
 * task name from the task. isAllSelected reports whether every row has a chosen entry.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using MultiLanguage;

using SyncMetaData;
using SyncMetaData.Metadata;

using SyncModel;
using SyncModel.Client;

namespace SyncViewModel
{
    public class ConflictTable : ViewModelBase
    {
        public ConflictTable(List<int> shortIDList, ObservableCollection<ObservableCollection<MergeDataEntry>> conflict, SyncPolicy sp, SyncTaskItem sti)
        {
            syncTaskItem = sti;
            TaskName = DataProvider.GetTranslatedStr(SyncTaskDevice.GetQueryData(sti));

            foreach (var entryCol in conflict)
            {
                var item = new ConflictItem(shortIDList, entryCol, sp, sti);
                ConflictItemCol.Add(item);
            }
        }

        private ObservableCollection<ConflictItem> _conflictItemCol;
        public ObservableCollection<ConflictItem> ConflictItemCol
        {
            get
            {
                if (_conflictItemCol == null)
                {
                    _conflictItemCol = new ObservableCollection<ConflictItem>();
                }
                return _conflictItemCol;
            }
        }

        private string _taskName { get; set; }
        public string TaskName
        {
            get
            {
                return this._taskName;
            }
            set
            {
                this._taskName = value;
                OnPropertyChanged("TaskName");
            }
        }

        /// <summary>
        /// All returns true for an empty table, so a task without conflicts counts as fully
        /// selected; the value is computed on each read and raises no change notification.
        /// </summary>
        public bool isAllSelected
        {
            get 
            {
                if (this.ConflictItemCol.All<ConflictItem>(c => c.SelectedEntry != null))
                    return true;
                else
                    return false;
            }
        }

        public SyncTaskItem syncTaskItem;
    }
}
