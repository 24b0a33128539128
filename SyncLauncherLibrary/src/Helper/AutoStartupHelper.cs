/*
 * Starts the running program at logon, or stops it from doing so, by writing or deleting one value
 * in the current user's Run key, and reports whether that value exists.
 */
using Microsoft.Win32;
using System.Diagnostics;

namespace SyncLauncherLibrary.Helper
{
    /// <summary>
    /// Starts the client program at logon through the current user's Run key.
    /// </summary>
    public static class AutoStartupHelper
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string ValueName = "SyncClient";

        public static void EnableClientAutoStartup()
        {
            // CreateSubKey opens the key or creates it. The quotes keep a path with spaces as one
            // command.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                key.SetValue(ValueName, "\"" + Process.GetCurrentProcess().MainModule.FileName + "\"");
        }

        public static void DisableClientAutoStartup()
        {
            // Passing false means a value that is already gone raises no error.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                key.DeleteValue(ValueName, false);
        }

        public static bool GetClientAutoStartupSetting()
        {
            // OpenSubKey returns null when the key is absent, so that case reads as off.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key != null && key.GetValue(ValueName) != null;
        }
    }
}
