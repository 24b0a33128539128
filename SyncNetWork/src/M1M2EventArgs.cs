/*
 * Event data carrying a request guid, an ItemType and a raw knowledge byte array, which is held by
 * reference, not copied.
 */
using System;

namespace SyncNetWork
{
    public class M1M2EventArgs : BasicEventArgs
    {

        public ItemType Type { get; private set; }
        public byte[] Knowledge { get; private set; }

        public M1M2EventArgs(Guid guid, ItemType type, byte[] knowledge) : base(guid) 
        {
            this.Type = type;
            this.Knowledge = knowledge;
        }
    }
}
