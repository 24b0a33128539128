/*
 * Event data for an error tied to a request guid. It carries a numeric error ID and a message, and
 * both can be changed after construction.
 */
using System;

namespace SyncNetWork
{
    public class ErrorEventArgs : BasicEventArgs
    {
        public ErrorEventArgs(Guid guid, ushort errorID, string message):base(guid)
        {
            this.ErrorID = errorID;
            this.Message = message;
        }
        public string Message { get; set; }
        public ushort ErrorID { get; set; }        
    }
}
