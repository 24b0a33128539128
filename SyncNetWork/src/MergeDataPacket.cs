/*
 * Frames a merge-data entry behind a 2-byte length, or reads one back, depending on a mode string
 * passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyncNetWork
{
    public class MergeDataPacket
    {
        ushort  lenMDE;
        public byte[] MergeDataEntry { get; private set; }

        public MergeDataPacket(byte[] btArray, string mode) // lenMDE(ushort), MergeDataEntry(byte[lenMDE])  (ushort = 2byte)
        {
            // The mode must be exactly "DECODING" or "ENCODING", case-sensitive. Any other value
            // leaves the entry null and the length 0, and a null mode throws here.
            if (mode.Equals("DECODING"))
            {
                lenMDE = BitConverter.ToUInt16(btArray, 0);
                MergeDataEntry = new byte[lenMDE];
                Array.Copy(btArray, 2, MergeDataEntry, 0, lenMDE);
            }                
            else if (mode.Equals("ENCODING"))
            {
                // The caller's array is kept by reference, and its length is cut to 16 bits.
                lenMDE = (ushort)btArray.Length;
                MergeDataEntry = btArray;
            }                
        }

        public byte[] ToByteArray()
        {
            // A 3-byte entry produces a 5-byte frame, with length 3 at 0..1 and the entry at 2..4.
            byte[] btArray = new byte[2 + lenMDE];
            BitConverter.GetBytes(lenMDE).CopyTo(btArray, 0);
            MergeDataEntry.CopyTo(btArray, 2);
            return btArray;
        }
    }
}
