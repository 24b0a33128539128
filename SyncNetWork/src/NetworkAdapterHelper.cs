/*
 * Finds and caches the hardware address of the first IP-enabled adapter that the
 * Win32_NetworkAdapterConfiguration management class reports, with the colons removed. MACAddress
 * stays null until Refresh is called, and is empty when no adapter qualifies.
 */
using System;
using System.Net.NetworkInformation;
using System.Management;

namespace SyncNetWork
{
    public class NetworkAdapterHelper
    {
        public static string MACAddress { get; private set;}

        public static void Refresh()
        {
            MACAddress = GetMacAddress();           
        }

        private static string GetMacAddress()
        {
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                if (mo["MacAddress"] != null && (bool)(mo["IPEnabled"]))
                {

                    string macAddress = mo["MacAddress"].ToString();
                    string description = mo["Description"].ToString();
                    return macAddress.Replace(":", "");
                }
            }
            return string.Empty;
        }
    }
}
