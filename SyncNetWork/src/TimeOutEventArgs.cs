/*
 * Event data carrying only the guid that a timeout refers to.
 */
using System;

namespace SyncNetWork
{
    public class TimeOutEventArgs : EventArgs
    {
        public Guid Guid { get; private set; }
        public TimeOutEventArgs(Guid guid)
        {
            Guid = guid;
        }
    }
}
