/*
 * Encodes and decodes a fixed 24-byte packet header, and the packet that carries it followed by an
 * optional body. PackHead lays out byte 0 as the version, bytes 1-16 as a Guid, bytes 17-18 as the
 * machine type, byte 19 as the command and bytes 20-23 as padding. PackageCoder splits a received
 * byte array into that header and whatever follows, and joins them back for sending.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Net.Sockets;
using SyncModel;

namespace SyncNetWork
{
    public class PackageCoder
    {
        public PackHead packHead { get; private set; }
        public byte[] PreloadBody { get; set; }

        /// <summary>
        /// Bytes past the first 24 become the body. An array of 24 bytes or fewer yields a null
        /// body, and one shorter than 24 also leaves every header field at its default.
        /// </summary>
        public PackageCoder(byte[] btArray)
        {
            packHead = new PackHead(btArray);
            if (btArray.Length > 24)
            {
                PreloadBody = new byte[btArray.Length - 24];
                Array.Copy(btArray, 24, PreloadBody, 0, PreloadBody.Length);
            }
            else
                PreloadBody = null;
        }
        public PackageCoder(PackHead ph)
        {
            packHead = ph;
        }
        /// <summary>
        /// Shares the same header object and body array with the source instead of copying them.
        /// </summary>
        public PackageCoder(PackageCoder pc)
        {
            packHead = pc.packHead;
            PreloadBody = pc.PreloadBody;
        }

        /// <summary>
        /// Writes the 24 header bytes first and the body, if any, right after them, so a 100-byte
        /// body gives a 124-byte array.
        /// </summary>
        public Byte[] ToByteArray()
        {
            int len = 24;
            byte[] body;
            if (PreloadBody != null)
            {
                len += PreloadBody.Length;
                body = new byte[len]; 
                packHead.ToByteArray().CopyTo(body, 0);
                PreloadBody.CopyTo(body, 24);
            }
            else
            {
                body = new byte[24];
                packHead.ToByteArray().CopyTo(body, 0);
            }
            return body;
        }
    }

    public class PackHead
    {
        public byte VersionNumber { get; private set; }
        public Guid Guid { get; private set; }
        public short MachineType { get; private set; }
        public Commands PackageID { get; set; }
        public int Padding { get; private set; }
        public PackHead()
        {
        }
        /// <summary>
        /// Arrays of 23 bytes or fewer leave all properties at their defaults. Multi-byte fields go
        /// through BitConverter, so their byte order follows the machine.
        /// </summary>
        public PackHead(byte[] bt)
        {
            if (bt.Length > 23)
            {
                VersionNumber = bt[0];
                byte[] guidArray = new Byte[16];
                Array.Copy(bt, 1, guidArray, 0, 16);
                Guid = new Guid(guidArray);

                byte[] machineType = new Byte[2];
                Array.Copy(bt, 17, machineType, 0, 2);
                MachineType = BitConverter.ToInt16(machineType, 0);
                PackageID = (Commands)bt[19];

                byte[] padding = new Byte[3];
                Array.Copy(bt, 20, padding, 0, 3);
                Padding = BitConverter.ToInt16(padding, 0);
            }
        }
        public PackHead(byte versionNumber, Guid guid, short machineType)
        {
            VersionNumber = versionNumber;
            Guid = guid;
            MachineType = machineType;
        }
        public PackHead(byte versionNumber, Guid guid, short machineType, Commands cmd)
        {
            VersionNumber = versionNumber;
            Guid = guid;
            MachineType = machineType;
            PackageID = cmd;
        }
        public PackHead(PackHead ph)
        {
            VersionNumber = ph.VersionNumber;
            Guid = ph.Guid;
            MachineType = ph.MachineType;
            PackageID = ph.PackageID;
            Padding = ph.Padding;
        }
        public override string ToString()
        {
            return "VersionNumber : " + VersionNumber + "\tGuid : " + Guid + "\tMachineType : " + MachineType + "\tPackageID : " + PackageID + "\tPadding : " + Padding;
        }
        public Byte[] ToByteArray()
        {
            byte[] buffer = new Byte[24];
            buffer[0] = VersionNumber;
            Guid.ToByteArray().CopyTo(buffer, 1); 
            BitConverter.GetBytes(MachineType).CopyTo(buffer, 17);
            buffer[19]=(Byte)PackageID;
            BitConverter.GetBytes(Padding).CopyTo(buffer,20);
            return buffer;
        }
        public PlatformType platform()
        {
            return (PlatformType)VersionNumber;
        }
    }
}
