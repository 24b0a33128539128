// Stand-in for System.Management (WMI), used only when the build is not on Windows: WMI is a
// Windows service and Mono's System.Management throws NotImplementedException. It holds the
// members the programs call and answers the classes they query from this machine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.Management
{
    public class EnumerationOptions
    {
        public bool ReturnImmediately { get; set; }
        public bool Rewindable { get; set; }
    }

    public class ManagementObject
    {
        readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] { get { return GetPropertyValue(propertyName); } }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            if (!properties.TryGetValue(propertyName, out value))
                throw new ManagementException("Not found: " + propertyName);
            return value;
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count { get { return objects.Count; } }

        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementClass
    {
        readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(ThisMachine.Instances(className));
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string className;

        /// <summary>
        /// Unlike System.Management, which runs the whole WQL query in the given scope, this stub
        /// ignores scope and options and keeps only the first word after FROM, so any WHERE clause
        /// or property list is dropped and every instance of the class comes back.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString, EnumerationOptions options)
        {
            int from = queryString.IndexOf(" FROM ", StringComparison.OrdinalIgnoreCase);
            className = queryString.Substring(from + 6).Trim().Split(' ')[0];
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(ThisMachine.Instances(className));
        }

        public void Dispose() { }
    }

    static class ThisMachine
    {
        static string Dmi(string name)
        {
            string path = "/sys/class/dmi/id/" + name;
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
            catch (Exception) { return null; }
        }

        internal static List<ManagementObject> Instances(string className)
        {
            var list = new List<ManagementObject>();
            // A class not named here gives an empty collection in this stub, whereas WMI raises a
            // ManagementException for an invalid class.
            switch (className.ToLowerInvariant())
            {
                case "win32_computersystem":
                case "cim_computersystem":
                    list.Add(new ManagementObject(new Dictionary<string, object>
                    {
                        { "Name", Environment.MachineName },
                        { "Manufacturer", Dmi("sys_vendor") ?? string.Empty },
                    }));
                    break;
                case "win32_systemenclosure":
                    ushort chassis;
                    list.Add(new ManagementObject(new Dictionary<string, object>
                    {
                        { "ChassisTypes", ushort.TryParse(Dmi("chassis_type"), out chassis) ? new[] { chassis } : new ushort[0] },
                    }));
                    break;
                case "win32_networkadapterconfiguration":
                    foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        byte[] mac = adapter.GetPhysicalAddress().GetAddressBytes();
                        bool ipEnabled = adapter.OperationalStatus == OperationalStatus.Up &&
                            adapter.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                        list.Add(new ManagementObject(new Dictionary<string, object>
                        {
                            { "MacAddress", mac.Length == 6 ? string.Join(":", mac.Select(b => b.ToString("X2"))) : null },
                            { "IPEnabled", ipEnabled },
                            { "Description", adapter.Description },
                        }));
                    }
                    break;
            }
            return list;
        }
    }
}
