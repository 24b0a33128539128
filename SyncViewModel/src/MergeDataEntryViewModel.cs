/*
 * Wraps one merge data entry for display in a conflict row. The constructor copies the path,
 * modify time, device short ID and change flag text, and keeps references to the source entry and
 * task. With a null entry nothing is set, so every value stays at its default.
 */
using System;

using SyncMetaData;
using SyncMetaData.Metadata;

using SyncModel;
using SyncModel.Client;


namespace SyncViewModel
{
    public class MergeDataEntryViewModel : ViewModelBase
    {
        public MergeDataEntryViewModel(MergeDataEntry mergeData, SyncTaskItem sti)
        {
            if (mergeData != null)
            {
                // detail is shown instead of itemPath whenever it is non-empty.
                this.ItemPath = String.IsNullOrEmpty(mergeData.detail) ? mergeData.itemPath : mergeData.detail;
                this.LastModifyTime = mergeData.lastModifyTime;
                this.shortID = mergeData.deviceShortID;
                this.ChangeType = mergeData.FileChangedFlage.ToString();

                this.mde = mergeData;
                syncTaskItem = sti;
            }
        }
        private string _itemPath;
        public string ItemPath
        {
            get
            {
                return _itemPath;
            }
            private set
            {
                _itemPath = value;
                OnPropertyChanged("ItemPath");
            }
        }

        private DateTime _lastModifyTime;
        public DateTime LastModifyTime
        {
            get
            {
                return _lastModifyTime;
            }
            private set
            {
                _lastModifyTime = value;
                OnPropertyChanged("LastModifyTime");
            }
        }

        /// <summary>
        /// ConflictItem matches this against its device ID list to place and preselect entries.
        /// </summary>
        public int shortID { get; private set; }

        public string ChangeType { get; private set; }

        /// <summary>
        /// Reference to the source entry; it is null when the view model was built from null.
        /// </summary>
        public MergeDataEntry mde;

        private SyncTaskItem _syncTaskItem;
        public SyncTaskItem syncTaskItem
        {
            get
            {
                return this._syncTaskItem;
            }
            set
            {
                this._syncTaskItem = value;
                this.OnPropertyChanged("syncTaskItem");
            }
        }
    }
}
