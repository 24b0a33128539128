/*
 * Encodes and decodes a payload holding an 8-byte answer for a guid, then two length-prefixed
 * UTF-8 strings: a group name and a device name. The three-argument constructor prepares data for
 * ToByteArray, and the byte-array constructor parses received data.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyncNetWork
{
    public class C23PreloadCoder
    {
        public ulong Answer { get; private set; }
        public string GroupName { get; private set; }
        public string DeviceName { get; private set; }

        public C23PreloadCoder(Guid guid, string groupName, string deviceName)
        {
            Answer = QuestionAnswer.GetAnswer(guid);
            GroupName = groupName;
            DeviceName = deviceName;
        }

        public C23PreloadCoder(Guid guid, byte[] btArray)
        {
            Answer = BitConverter.ToUInt64(btArray, 0);
            // The names are parsed only when the answer checks out for the guid. Otherwise
            // GroupName and DeviceName stay null, while Answer keeps the received value.
            if (QuestionAnswer.CheckAnswer(guid, Answer))
            {
                ushort length = BitConverter.ToUInt16(btArray, 8);
                GroupName = Encoding.UTF8.GetString(btArray, 10, length);
                // The second length follows the first string, so its offset shifts with it. With a
                // 4-byte group name it sits at 14..15 and the device name starts at 16.
                ushort length2 = BitConverter.ToUInt16(btArray, 10 + length);
                DeviceName = Encoding.UTF8.GetString(btArray, 12 + length, length2);                
            }            
        }

        public byte[] ToByteArray()
        {
            ushort length = (ushort)Encoding.UTF8.GetBytes(GroupName).Length;
            ushort length2 = (ushort)Encoding.UTF8.GetBytes(DeviceName).Length;
            // The size is both string lengths plus 12 fixed bytes (8 for the answer and 2 for each
            // length).
            byte[] btArray = new byte[length + length2 + sizeof(ulong) + sizeof(ushort) + sizeof(ushort)];
            BitConverter.GetBytes(Answer).CopyTo(btArray, 0);
            BitConverter.GetBytes(length).CopyTo(btArray, 8);
            Encoding.UTF8.GetBytes(GroupName).CopyTo(btArray, 10);
            BitConverter.GetBytes(length2).CopyTo(btArray, 10+length);
            Encoding.UTF8.GetBytes(DeviceName).CopyTo(btArray, 12+length);            
            return btArray;
        }
    }
}
