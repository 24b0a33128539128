/*
 * Wraps an authentication result as a one-byte payload, 1 for true and 0 for false. Any nonzero
 * first byte is read back as true.
 */
using System;
using System.Text;

namespace SyncNetWork
{
    class S15PreloadCoder
    {
        public bool AuthResult { get; private set; }
        public S15PreloadCoder(bool authResult)
        {
            AuthResult = authResult;
        }
        public S15PreloadCoder(byte[] btArray)
        {
            AuthResult = BitConverter.ToBoolean(btArray, 0);
        }
        public byte[] ToByteArray()
        {
            return BitConverter.GetBytes(AuthResult);
        }
    }
}
