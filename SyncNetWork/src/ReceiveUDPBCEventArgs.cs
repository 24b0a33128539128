/*
 * Event data holding a raw UDP payload and a remote IP address.
 */
using System;
using System.Net;

namespace SyncNetWork
{
    public class ReceiveUDPBCEventArgs : EventArgs
    {        
        public byte[] btArray { get; private set; }
        public IPAddress remoteIP { get; private set; }        

        public ReceiveUDPBCEventArgs(byte[] bt, IPAddress ip)
        {
            btArray = bt;
            remoteIP = ip;
        }

        /// <summary>
        /// Returns the same array instance, not a copy, so changes through either reference are
        /// shared.
        /// </summary>
        internal byte[] ToByteArray()
        {
            return btArray;
        }
    }
}
