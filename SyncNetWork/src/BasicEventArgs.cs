/*
 * Base event data holding the guid of the request an event belongs to.
 */
using System;

namespace SyncNetWork
{
    public class BasicEventArgs : EventArgs
    {
        public Guid RequestGuid { get; private set; }
        /// <summary>
        /// Read-only alias of RequestGuid.
        /// </summary>
        public Guid guid { get { return RequestGuid; } }

        public BasicEventArgs(Guid guid)
        {
            this.RequestGuid = guid;
        }
    }
}
