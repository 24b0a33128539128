/*
 * Event data carrying a sync task and one of its merge entries, both fixed by the constructor.
 */
using System;

using SyncMetaData;
using SyncMetaData.Metadata;

using SyncModel;

namespace SyncViewModel
{
    public class UpdateMergeEntryEventArgs : EventArgs
    {
        public UpdateMergeEntryEventArgs(SyncTaskItem sti, MergeDataEntry mde)
        {
            syncTaskItem = sti;
            mergeDataEntry = mde;
        }

        public SyncTaskItem syncTaskItem { get; private set; }

        public MergeDataEntry mergeDataEntry { get; private set; }
    }
}
