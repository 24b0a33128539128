/*
 * Wraps a device-deleted flag as a one-byte payload, 1 or 0. The type is internal to its assembly,
 * and any nonzero first byte decodes as true.
 */
using System;
using System.Text;

namespace SyncNetWork
{
    class S51PreloadCoder
    {
        public bool DeviceDeleted { get; private set; }
        public S51PreloadCoder(bool bDeviceDeleted)
        {
            DeviceDeleted = bDeviceDeleted;
        }
        public S51PreloadCoder(byte[] btArray)
        {
            DeviceDeleted = BitConverter.ToBoolean(btArray, 0);
        }
        public byte[] ToByteArray()
        {
            return BitConverter.GetBytes(DeviceDeleted);
        }
    }
}
