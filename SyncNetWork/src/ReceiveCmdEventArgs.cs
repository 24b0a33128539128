/*
 * Event data handing a raw command byte array to handlers, together with the TCPSession it is
 * associated with.
 */
using System;

namespace SyncNetWork
{
    public class ReceiveCmdEventArgs : EventArgs
    {
        public byte[] command { get; private set; }
        public TCPSession session { get; private set; }        

        public ReceiveCmdEventArgs(TCPSession session, byte[] cmd)
        {
            this.session = session;
            this.command = cmd;
        }
    }
}
