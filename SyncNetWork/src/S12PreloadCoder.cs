/*
 * Carries an 8-byte question for a guid, a length-prefixed UTF-8 server name and a pairing flag.
 * The sending constructor gets the question from QuestionAnswer.AddQuestion, so each construction
 * makes that call. The byte-array constructor only reads values and logs the length and server
 * name to the console.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;

namespace SyncNetWork
{
    public class S12PreloadCoder
    {
        public ulong Question { get; private set; }
        public string ServerName { get; private set; }
       
        /// <summary>
        /// A public field rather than a property. It occupies the single byte right after the
        /// server name.
        /// </summary>
        public bool IsServerPaired;


        public S12PreloadCoder(Guid guid, string serverName,bool isServerPaired)
        {
            Question = QuestionAnswer.AddQuestion(guid);
            ServerName = serverName;
            IsServerPaired = isServerPaired;
        }

        public S12PreloadCoder(byte[] btArray)
        {
            Question = BitConverter.ToUInt64(btArray, 0);
            ushort length = BitConverter.ToUInt16(btArray,8);
            Console.WriteLine("Lenght : " + length + " btArray Lenght : " + btArray.Length);
            ServerName = Encoding.UTF8.GetString(btArray,10,length);
            Console.WriteLine("ServerName : " + ServerName);
            // The flag's offset depends on the name length just read, so the array needs at least
            // 11 + length bytes.
            IsServerPaired = BitConverter.ToBoolean(btArray, 10 + length);
        }

        public byte[] ToByteArray()
        {
            ushort length = (ushort)Encoding.UTF8.GetBytes(ServerName).Length;
            // The total size is the name bytes plus 11. A 6-byte name yields 17 bytes, with the
            // flag at offset 16.
            byte[] btArray = new byte[length + sizeof(ulong) + sizeof(ushort) + sizeof(bool)];
            BitConverter.GetBytes(Question).CopyTo(btArray, 0);
            BitConverter.GetBytes(length).CopyTo(btArray, 8);
            Encoding.UTF8.GetBytes(ServerName).CopyTo(btArray, 10);
            BitConverter.GetBytes(IsServerPaired).CopyTo(btArray, 10 + length);
            return btArray;       
        }


    }
}
