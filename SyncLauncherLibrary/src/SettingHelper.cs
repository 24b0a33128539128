/*
 * Keeps named settings as name=value lines in one file. Every read loads the whole file, and every
 * write loads it, changes one entry and rewrites it, all under one lock. The typed getters and
 * setters wrap the string-based Get and Set. Clearing a setting removes its line, and a missing
 * name reads as an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SyncLauncherLibrary
{
    /// <summary>
    /// The per-machine settings that the server, the client and the launcher on one PC share:
    /// one file of name=value lines in the common application data folder.
    /// </summary>
    public static class SettingHelper
    {
        static readonly string SettingFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PELRAVEL", "DataSync", "Setting.ini");
        static readonly object lockObj = new object();

        public static string GetServerID() { return Get("ServerID"); }
        public static void SetServerID(string id) { Set("ServerID", id); }
        public static string GetClientID() { return Get("ClientID"); }
        public static void SetClientID(string id) { Set("ClientID", id); }
        /// <summary>
        /// Passing null makes Set remove the line, so GetClientID then returns an empty string.
        /// </summary>
        public static void ClearClientID() { Set("ClientID", null); }
        public static string GetMacAddress() { return Get("MacAddress"); }
        public static void SetMacAddress(string mac) { Set("MacAddress", mac); }
        public static void ClearMacAddress() { Set("MacAddress", null); }
        /// <summary>
        /// Only the exact text "True", which bool.ToString writes, reads as true. A missing or
        /// different value reads as false.
        /// </summary>
        public static bool GetInitializedValue() { return Get("Initialized") == bool.TrueString; }
        public static void SetInitializeValue(bool value) { Set("Initialized", value.ToString()); }

        static Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>();
            if (File.Exists(SettingFile))
                foreach (string line in File.ReadAllLines(SettingFile))
                {
                    int i = line.IndexOf('=');
                    // A line needs at least one character before its first '='; other lines are
                    // skipped. The value keeps any later '=': "A=b=c" gives A = "b=c". A repeated
                    // name keeps its last value.
                    if (i > 0)
                        values[line.Substring(0, i)] = line.Substring(i + 1);
                }
            return values;
        }

        static string Get(string name)
        {
            lock (lockObj)
            {
                string value;
                // A missing file or name gives an empty string, not null.
                return Read().TryGetValue(name, out value) ? value : string.Empty;
            }
        }

        static void Set(string name, string value)
        {
            lock (lockObj)
            {
                var values = Read();
                if (value == null)
                    values.Remove(name);
                else
                    values[name] = value;
                // Creates the folder on the first write. It does nothing when the folder exists.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingFile));
                var lines = new List<string>();
                foreach (var pair in values)
                    lines.Add(pair.Key + "=" + pair.Value);
                // Rewrites the whole file in the dictionary's order. Lines that Read skipped are
                // not written back.
                File.WriteAllLines(SettingFile, lines);
            }
        }
    }
}
