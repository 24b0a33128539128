/*
 * Reads machine facts through WMI queries on the local root\CIMV2 namespace: the computer name,
 * the first enclosure chassis type and the manufacturer. Each query returns the first instance
 * that yields a usable value; errors while reading a property are swallowed and the next instance
 * is tried, with a fallback when none works. CheckBiosInfo builds on the manufacturer query.
 */
using System;
using System.Linq;
using System.Management;

namespace SyncViewModel
{
public class SystemInfoProvider
    {
    public static string GetComputerSystemName()
        {
        var options = new EnumerationOptions();
        // A forward-only enumeration that returns immediately is enough because results are read
        // only until the first usable one.
        options.ReturnImmediately = true;
        options.Rewindable = false;
        ManagementObjectSearcher searcher =
        new ManagementObjectSearcher("root\\CIMV2",
        "SELECT * FROM Win32_ComputerSystem", options);

        // Create a collection of managementbaseobjects from the 
        // current searcher object; both are released when the method returns.
        using (searcher)
        using (ManagementObjectCollection results = searcher.Get())
        foreach (ManagementObject wmi_HD in results)
            {
            try
                {
                return wmi_HD.GetPropertyValue("Name").ToString();
                }
            catch
                {
                }
            }

        return null;
        }

        public static ChassisTypes GetSystemEnclosureChassisTypes()
        {
            var options = new EnumerationOptions();
            options.ReturnImmediately = true;
            options.Rewindable = false;
            ManagementObjectSearcher searcher =
            new ManagementObjectSearcher("root\\CIMV2",
            "SELECT * FROM Win32_SystemEnclosure", options);

            // Create a collection of managementbaseobjects from the 
            // current searcher object; both are released when the method returns.
            using (searcher)
            using (ManagementObjectCollection results = searcher.Get())
            foreach (ManagementObject wmi_HD in results)
            {
                try
                {
                    var chassisTypes = (ushort[])wmi_HD.GetPropertyValue("ChassisTypes");
                    // Only the first chassis type in the array counts; a missing or empty array
                    // moves on to the next enclosure, and Desktop is returned when none has a
                    // value.
                    if (chassisTypes != null && chassisTypes.Length > 0)
                    {
                        return (ChassisTypes)chassisTypes[0];
                    }
                }
                catch
                {
                }
            }

            return ChassisTypes.Desktop;
        }

        public static string GetBiosInfo()
        {
            var options = new EnumerationOptions();
            options.ReturnImmediately = true;
            options.Rewindable = false;
            ManagementObjectSearcher searcher =
            new ManagementObjectSearcher("root\\CIMV2",
            "SELECT * FROM CIM_ComputerSystem", options);

            // Create a collection of managementbaseobjects from the 
            // current searcher object.
            foreach (ManagementObject wmi_HD in searcher.Get())
            {
                try
                {
                    // A missing Manufacturer makes ToString throw, which is caught so the next
                    // instance is tried; null comes back when no instance has a value.
                    var processID = wmi_HD.GetPropertyValue("Manufacturer").ToString();
                    return processID;
                }
                catch
                {
                }
            }

            return null;
        }

        public static bool CheckBiosInfo()
        {
            var biosString = GetBiosInfo();
            if (biosString == null)
            {
                return false;
            }
            // Case-insensitive prefix match against the listed manufacturer names, using the
            // current culture because null is passed; no manufacturer means false.
            return biosString.StartsWith("SYVANO", true, null) || biosString.StartsWith("SYVANO", true, null) || biosString.StartsWith("PELRAVEL", true, null);
        }
    }
}
