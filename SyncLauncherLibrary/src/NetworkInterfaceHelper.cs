using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SyncLauncherLibrary
{
    public static class NetworkInterfaceHelper
    {
        /// <summary>
        /// The setting (an environment variable) that points every broadcast at one address,
        /// such as 127.0.0.1 for runs and tests on one machine. Unset, broadcasts go out as written.
        /// </summary>
        public const string BroadcastSetting = "SYNC_BROADCAST_ADDRESS";

        /// <summary>
        /// The address of the broadcast setting, or IPAddress.Broadcast where it is unset.
        /// </summary>
        public static IPAddress GetBroadcastAddress()
        {
            string setting = Environment.GetEnvironmentVariable(BroadcastSetting);
            return string.IsNullOrEmpty(setting) ? IPAddress.Broadcast : IPAddress.Parse(setting);
        }

        /// <summary>
        /// The IPv4 broadcast address of this PC's active adapter, the broadcast setting where it
        /// is set, or an empty string.
        /// </summary>
        public static string GetBroadcastIP()
        {
            string setting = Environment.GetEnvironmentVariable(BroadcastSetting);
            if (!string.IsNullOrEmpty(setting))
                return setting;
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null)
                        continue;
                    byte[] address = unicast.Address.GetAddressBytes();
                    byte[] mask = unicast.IPv4Mask.GetAddressBytes();
                    for (int i = 0; i < address.Length; i++)
                        address[i] = (byte)(address[i] | ~mask[i]);
                    return new IPAddress(address).ToString();
                }
            }
            return string.Empty;
        }
    }
}
