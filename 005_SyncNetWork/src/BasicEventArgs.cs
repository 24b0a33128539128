using System;

namespace SyncNetWork
{
    public class BasicEventArgs : EventArgs
    {
        public Guid RequestGuid { get; private set; }

        public BasicEventArgs(Guid guid)
        {
            this.RequestGuid = guid;
        }
    }
}
