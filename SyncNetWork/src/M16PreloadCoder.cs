/*
 * Encodes an error ID and a UTF-8 message behind a 2-byte length. That length counts the error ID
 * plus the message bytes, so the message length is the stored value minus 2.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyncNetWork
{
    public class M16PreloadCoder
    {
        ushort length;
        public string Message { get; private set; }
        public ushort ErrorID { get; private set; }

        public M16PreloadCoder(ushort errorID, string message)
        {
            length = (ushort)(Encoding.UTF8.GetBytes(message).Length + 2);
            ErrorID = errorID;
            Message = message;
        }
        public M16PreloadCoder(byte[] bt)
        {
            length = BitConverter.ToUInt16(bt, 0);
            ErrorID = BitConverter.ToUInt16(bt, 2);
            // Reads length - 2 message bytes, starting right after the length and error ID fields.
            Message = Encoding.UTF8.GetString(bt, 4, (length-2)); 
        }
        public byte[] ToByteArray()
        {
            // The buffer is the stored length plus the length field's own two bytes. A 5-byte
            // message gives length 7 and a 9-byte array.
            byte[] btArray = new byte[length + sizeof(ushort)];
            BitConverter.GetBytes(length).CopyTo(btArray, 0);
            BitConverter.GetBytes(ErrorID).CopyTo(btArray, 2);
            Encoding.UTF8.GetBytes(Message).CopyTo(btArray, 4);
            return btArray;
        }
    }
}
