/*
 * Encodes a pin-code result flag followed by three length-prefixed UTF-8 strings: group name,
 * device name and MAC address. Each 2-byte length sits right after the previous string, so every
 * later offset is a running sum of earlier lengths. The encoder and the decoder must walk the
 * fields in the same order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyncNetWork
{
    public class S14PreloadCoder
    {
        public bool PinCodeResult { get; private set; }
        public string GroupName { get; private set; }
        public string DeviceName { get; private set; }
        public string MACAddress { get; private set; }// MAC Address (12글자)

        public S14PreloadCoder(bool pinCodeResult, string groupName, string deviceName, string macAddress)
        {
            PinCodeResult = pinCodeResult;
            GroupName = groupName;
            DeviceName = deviceName;
            MACAddress = macAddress;
        }

        /// <summary>
        /// Example with group 3, device 4 and MAC 12 bytes: group at 3..5, device length at 6..7,
        /// device at 8..11, MAC length at 12..13 and MAC at 14..25.
        /// </summary>
        public S14PreloadCoder(byte[] btArray)
        {
            PinCodeResult = BitConverter.ToBoolean(btArray, 0);
            ushort length = BitConverter.ToUInt16(btArray, 1);
            GroupName = Encoding.UTF8.GetString(btArray, 3, length);
            ushort length2 = BitConverter.ToUInt16(btArray, 3 + length);
            DeviceName = Encoding.UTF8.GetString(btArray, 5 + length, length2);
            ushort length3 = BitConverter.ToUInt16(btArray, 5 + length + length2);
            MACAddress = Encoding.UTF8.GetString(btArray, 7 + length + length2, length3);
        }

        public byte[] ToByteArray()
        {
            ushort length = (ushort)Encoding.UTF8.GetBytes(GroupName).Length;
            ushort length2 = (ushort)Encoding.UTF8.GetBytes(DeviceName).Length;
            ushort length3 = (ushort)Encoding.UTF8.GetBytes(MACAddress).Length;
            // The size is the three string lengths plus 7 fixed bytes, which is 26 in the example
            // above.
            byte[] btArray = new byte[length + length2 + length3 + sizeof(bool) + sizeof(ushort) + sizeof(ushort) + sizeof(ushort)];
            BitConverter.GetBytes(PinCodeResult).CopyTo(btArray, 0);
            BitConverter.GetBytes(length).CopyTo(btArray, 1);
            Encoding.UTF8.GetBytes(GroupName).CopyTo(btArray, 3);
            BitConverter.GetBytes(length2).CopyTo(btArray, 3 + length);
            Encoding.UTF8.GetBytes(DeviceName).CopyTo(btArray, 5 + length);
            BitConverter.GetBytes(length3).CopyTo(btArray, 5 + length + length2);
            Encoding.UTF8.GetBytes(MACAddress).CopyTo(btArray, 7 + length + length2);
            return btArray;
        }
    }
}
