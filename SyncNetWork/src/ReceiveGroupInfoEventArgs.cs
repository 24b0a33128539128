/*
 * Event data carrying a guid, a version byte, a group name, a device name and a MAC address
 * string, all read-only after construction. The three strings correspond to the ones
 * S14PreloadCoder encodes and decodes.
 */
using System;

namespace SyncNetWork
{
    public class ReceiveGroupInfoEventArgs : EventArgs
    {
        public Guid Guid { get; private set; }
        public byte VersionNo { get; private set; }
        public string GroupName { get; private set; }
        public string DeviceName { get; private set; }
        public string MACAddress { get; private set; }


        public ReceiveGroupInfoEventArgs(Guid guid, byte versionNo, string groupName, string deviceName, string macAddress)
        {
            Guid = guid;
            VersionNo = versionNo;
            GroupName = groupName;
            DeviceName = deviceName;
            MACAddress = macAddress;
        }

    }
}
