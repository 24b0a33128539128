/*
 * Event data pairing a request guid with an ItemType and an item count.
 */
using System;

namespace SyncNetWork
{
    public class ItemCountEventArgs : BasicEventArgs
    {
        public ItemType Type { get; private set; }
        public uint Count { get; private set; }
        public ItemCountEventArgs(Guid guid, ItemType type, uint count) : base(guid)
        {
            Type = type;
            Count = count;
        }
    }
}
