/*
 * Frames a knowledge byte array behind a one-byte item type and a 2-byte length. The byte-array
 * constructor copies the knowledge out of a received frame. The other constructor keeps the
 * caller's array as is and records its length for ToByteArray.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyncNetWork
{
    public class M1PreloadCoder
    {
        public ItemType Type { get; private set; }
        ushort length;
        public byte[] Knowledge { get; private set; } // byte는 255, short는 65535 byte

        public M1PreloadCoder(byte[] btArray) // type(byte) ,length(ushort), knowledge(byte[length]) (ushort = 2byte)
        {
            Type = (ItemType)btArray[0];
            length = BitConverter.ToUInt16(btArray, 1);
            Knowledge = new byte[length];
            Array.Copy(btArray, 3, Knowledge, 0, length);
        }

        public M1PreloadCoder(ItemType type, byte[] btArray)
        {
            Type = type;
            // The length is cut to 16 bits, so knowledge longer than 65535 bytes does not fit the
            // length field.
            length = (ushort)btArray.Length;
            Knowledge = btArray;
        }

        public byte[] ToByteArray()
        {
            // With 10 knowledge bytes the frame is 13 bytes: type at 0, length at 1..2 and
            // knowledge at 3..12.
            byte[] btArray = new byte[1 + sizeof(ushort) + Knowledge.Length];
            btArray[0] = (byte)Type;
            BitConverter.GetBytes(length).CopyTo(btArray, 1);
            Knowledge.CopyTo(btArray, 3);
            return btArray;
        }
    }
}
