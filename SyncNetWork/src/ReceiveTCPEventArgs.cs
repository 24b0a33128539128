/*
 * Event data handing a Socket to handlers. The socket is set once, at construction.
 */
using System;
using System.Net.Sockets;

namespace SyncNetWork
{
    public class ReceiveTCPEventArgs : EventArgs
    {
        public ReceiveTCPEventArgs(Socket s)
        {
            socket = s;
        }
        public Socket socket { get; private set; }
    }
}
