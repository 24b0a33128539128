/*
 * Holds, for one sync task, the paths and merge entries to be deleted, named by the task's
 * ToString. Both collections are created empty on first read and are filled from outside.
 */
using System.Collections.ObjectModel;
using System.Windows;

using SyncMetaData;
using SyncMetaData.Metadata;

using SyncModel;

namespace SyncViewModel
{
    public class DeleteTable : ViewModelBase
    {
        public DeleteTable(SyncTaskItem sti)
        {
            syncTaskItem = sti;
            TaskName = sti.ToString();
        }
        
        private ObservableCollection<string> _deleteItemPathCol;

        public ObservableCollection<string> DeleteItemPathCol
        {
            get 
            {
                if (_deleteItemPathCol == null)
                {
                    _deleteItemPathCol = new ObservableCollection<string>();
                }
                return _deleteItemPathCol;
            }
        }
        private ObservableCollection<MergeDataEntry> _deleteMergeEntryCol;

        public ObservableCollection<MergeDataEntry> DeleteMergeEntryCol
        {
            get 
            {
                if (_deleteMergeEntryCol == null)
                {
                    _deleteMergeEntryCol = new ObservableCollection<MergeDataEntry>();
                }
                return _deleteMergeEntryCol;
            }
        }
        /// <summary>
        /// Unlike ConflictTable's translated name, this is set once from ToString and raises no
        /// change notification.
        /// </summary>
        public string TaskName { get; set; }
        public SyncTaskItem syncTaskItem;
    }
}
