/*
 * Event data pairing a request guid with a single OK flag.
 */
using System;

namespace SyncNetWork
{
    public class M15EventArgs : BasicEventArgs
    {
        public bool IsOK { get; private set; }
        public M15EventArgs(Guid guid, bool isOK) : base(guid)
        {
            IsOK = isOK;
        }
    }
}
