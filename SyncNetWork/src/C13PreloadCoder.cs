/*
 * Builds and reads a payload made of an 8-byte answer tied to a guid, followed by a
 * length-prefixed UTF-8 computer name. The sending side takes the answer from
 * QuestionAnswer.GetAnswer, and IsOK stays false there. The receiving side parses the bytes and
 * sets IsOK from QuestionAnswer.CheckAnswer for the same guid.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyncNetWork
{
    class C13PreloadCoder
    {
        ulong answer;
        public bool IsOK { get; private set; }
        public string ComputerName { get; private set; }

        public C13PreloadCoder(Guid guid, string computerName)
        {
            answer = QuestionAnswer.GetAnswer(guid);
            ComputerName = computerName;
        }

        public C13PreloadCoder(Guid guid, byte[] btArray)
        {
            ulong ans = BitConverter.ToUInt64(btArray, 0);
            IsOK = QuestionAnswer.CheckAnswer(guid,ans);
            ushort length = BitConverter.ToUInt16(btArray, 8);
            // The name is read whether or not the answer check passed.
            ComputerName = Encoding.UTF8.GetString(btArray, 10, length);
        }

        public byte[] ToByteArray()
        {
            ushort length = (ushort)Encoding.UTF8.GetBytes(ComputerName).Length;
            // The layout is answer at 0..7, name length at 8..9 and name from 10, so a 5-byte name
            // gives a 15-byte array.
            byte[] btArray = new byte[length + sizeof(ulong) + sizeof(ushort)];
            BitConverter.GetBytes(answer).CopyTo(btArray, 0);
            BitConverter.GetBytes(length).CopyTo(btArray, 8);
            Encoding.UTF8.GetBytes(ComputerName).CopyTo(btArray, 10);
            return btArray;
        }
    }
}
