/*
 * Wraps one OK flag as a one-byte payload, written as 1 or 0 and read back as true for any nonzero
 * first byte.
 */
using System;
using System.Text;

namespace SyncNetWork
{
    public class M15PreloadCoder
    {
        public bool IsOK { get; private set; }

        public M15PreloadCoder(bool isOK)
        {
            IsOK = isOK;
        }

        public M15PreloadCoder(byte[] btArray)
        {
            IsOK = BitConverter.ToBoolean(btArray, 0);
        }

        public byte[] ToByteArray()
        {
            return BitConverter.GetBytes(IsOK);
        }
    }
}
