/*
 * Serializes a ready flag and an ASCII pin code. The reader takes exactly four pin characters,
 * from bytes 1 to 4.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyncNetWork
{
    public class S13PreloadCoder
    {
        public bool IsReady { get; private set; }
        public string PinCode { get; private set; }

        /// <summary>
        /// The isOK argument becomes IsReady.
        /// </summary>
        public S13PreloadCoder(bool isOK, string pinCode)
        {
            IsReady = isOK;
            PinCode = pinCode;
        }

        public S13PreloadCoder(byte[] btArray)
        {
            IsReady = BitConverter.ToBoolean(btArray, 0);
            PinCode = Encoding.ASCII.GetString(btArray, 1, 4);
        }

        public byte[] ToByteArray()
        {
            // A 4-character pin fills bytes 1..4, so bytes 5 and 6 stay zero. A pin longer than
            // six characters does not fit.
            byte[] btArray = new byte[7];
            BitConverter.GetBytes(IsReady).CopyTo(btArray, 0);
            Encoding.ASCII.GetBytes(PinCode).CopyTo(btArray, 1);
            return btArray;
        }
    }
}
