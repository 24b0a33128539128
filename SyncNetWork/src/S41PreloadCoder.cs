/*
 * Wraps a ready flag as a one-byte payload, written as 1 or 0 and read back as true for any
 * nonzero first byte.
 */
using System;
using System.Text;

namespace SyncNetWork
{
    public class S41PreloadCoder
    {
        public bool IsReady { get; private set; }

        public S41PreloadCoder(bool isReady)
        {
            IsReady = isReady;
        }

        public S41PreloadCoder(byte[] btArray)
        {
            IsReady = BitConverter.ToBoolean(btArray, 0);
        }

        public byte[] ToByteArray()
        {
            return BitConverter.GetBytes(IsReady);
        }
    }
}
