/*
 * Maps a device short id to a time and converts it to and from "id:ticks*" text and bytes. An
 * empty map gives an empty string and an empty byte array.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyncMetaData.Metadata
{
    public class Knowledge : Dictionary<int, DateTime>
    {
        /// <summary>
        /// 加载知识数组 
        /// </summary>
        /// <param name="byteArray"></param>
        public Knowledge(byte[] byteArray)
            : base()
        {
            // Reading uses Encoding.Default, the same encoding ToByteArray uses. Example:
            // "3:100*5:200*" splits into "3:100", "5:200" and a trailing empty piece, and the
            // empty piece is skipped.
            string byteArrayStr = System.Text.Encoding.Default.GetString(byteArray);
            string[] strArray = byteArrayStr.Split('*');
            foreach (string entry in strArray)
            {
                if (entry != string.Empty)
                {
                    int deviceShortId = Convert.ToInt32(entry.Split(':')[0]);
                    // DateTime.FromBinary on a tick count written by ToString gives the same ticks
                    // with Kind Unspecified. A repeated id throws ArgumentException from Add.
                    this.Add(deviceShortId, DateTime.FromBinary(Convert.ToInt64(entry.Split(':')[1])));
                }
            }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public Knowledge()
            : base()
        { }

        /// <summary>
        /// 将内存中的知识转回字符串
        /// </summary>
        /// <returns>知识字符串</returns>
        public override string ToString()
        {
            StringBuilder strBuilder = new StringBuilder();
            if (this.Count > 0)
            {
                foreach (KeyValuePair<int, DateTime> keyValue in this)
                {
                    strBuilder.Append(keyValue.Key.ToString());
                    strBuilder.Append(":");
                    // Writes raw Ticks, which is what the byte constructor reads back.
                    strBuilder.Append(keyValue.Value.Ticks.ToString());
                    strBuilder.Append("*");
                }

                return strBuilder.ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 将知识转换为字节数组
        /// </summary>
        /// <returns>知识的字节数组</returns>
        public byte[] ToByteArray()
        {
            return System.Text.Encoding.Default.GetBytes(this.ToString());
        }
    }
}
