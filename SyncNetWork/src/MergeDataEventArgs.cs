/*
 * Event data pairing a request guid with one raw merge-data entry as a byte array.
 */
using System;

namespace SyncNetWork
{
    public class MergeDataEventArgs : BasicEventArgs
    {
        public byte[] btMergeDataEntry { get; private set; }
        public MergeDataEventArgs(Guid guid, byte[] bt) : base(guid)
        {
            btMergeDataEntry = bt;
        }
    }
}
