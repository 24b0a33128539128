/*
 * Serializes an item type and a count as five bytes. The type is cast to one byte, and the count
 * follows as a 4-byte unsigned integer in machine byte order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyncNetWork
{
    public class ItemCountPacket
    {
        public ItemType Type { get; private set; }
        public uint Count { get; private set; }

        public ItemCountPacket(byte[] btArray) // type(byte) ,Count(uint) (uint = 4byte)
        {
            Type = (ItemType) btArray[0];
            Count = BitConverter.ToUInt32(btArray, 1);
        }

        public ItemCountPacket(ItemType type, uint count)
        {
            Type = type;
            Count = count;
        }

        public byte[] ToByteArray()
        {
            byte[] btArray = new byte[1 + sizeof(uint)];
            // The type travels as a single byte, so only ItemType values 0 to 255 round-trip.
            btArray[0] = (byte)Type;
            BitConverter.GetBytes(Count).CopyTo(btArray, 1);
            return btArray;
        }        
    }
}
