/*
 * Wraps a single OK flag as a one-byte payload. BitConverter writes true as 1 and false as 0, and
 * any nonzero first byte reads back as true.
 */
using System;
using System.Text;

namespace SyncNetWork
{
    public class C32PreloadCoder
    {
        public bool IsOK { get; private set; }

        public C32PreloadCoder(byte[] btArray)
        {
            IsOK = BitConverter.ToBoolean(btArray, 0);
        }

        public C32PreloadCoder(bool isOK)
        {
            IsOK = isOK;
        }

        public byte[] ToByteArray()
        {
            return BitConverter.GetBytes(IsOK);
        }
    }
}
