/*
 * Keeps the server's sync groups in a dictionary keyed by group name and keeps their files on disk
 * in step with it. The constructor loads every group XML file from the group folder, works out
 * each group's latest sync time per task item across its devices, and subscribes to each group's
 * device events. Adding a device saves the group again. Removing the last device removes the group
 * from the dictionary and deletes its group file, config file and metadata folder. GroupAdded and
 * GroupDeleted report changes to the dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace SyncModel.Server
{
    /// <summary>
    /// Event data naming the group that was added to or removed from ServerModel.Groups.
    /// </summary>
    public class GroupEventArgs : EventArgs
    {
        public GroupEventArgs(SyncGroup group)
        {
            Group = group;
        }
        public SyncGroup Group
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Event data naming the device that was added to or removed from a group.
    /// </summary>
    public class DeviceEventArgs : EventArgs
    {
        public DeviceEventArgs(SyncDevice device)
        {
            Device = device;
        }
        public SyncDevice Device
        {
            get;
            private set;
        }
    }


    public class ServerModel
    {

        /// <summary>
        /// Folder that holds one XML file per group, named after the group.
        /// </summary>
        public string SavePath;
        /// <summary>
        /// Folder that holds each group's config file, also named GroupName.xml.
        /// </summary>
        public string ConfigDirPath;

        public ServerModel(string groupDirPath, string configDirPath)
        {

            Groups = new Dictionary<string, SyncGroup>();

            ConfigDirPath = configDirPath;
            // An existing folder is loaded; otherwise it is created empty and no groups are
            // loaded.
            if (Directory.Exists(groupDirPath))                           //如果工作文件夹已经生成
            {
                SavePath = groupDirPath;
                string[] filelist = Directory.GetFiles(groupDirPath, "*.xml");//则读取文件目录下的所有xml文件
                foreach (string item in filelist)
                {
                    SyncGroup group = SyncGroup.CreateGroupFromXML(item, configDirPath);
                    // A group file that could not be read gives no group.
                    if (group == null)
                        continue;
                    // If several loaded groups have the flag set, the one from the last file read
                    // wins.
                    if (group.IsPersonInfoBind)
                        this.PersonInfoBind = group.GroupName;
                    //分别计算各个同步事宜属性最大同步时间值
                    for (int i = 0; i < 7; i++)
                    {
                        // This runs for task items 0 through 6. For each item, MinValue means
                        // never synced and is skipped, so an item that no device has synced stays
                        // at MinValue. Example: devices synced at 10:00, never, and 12:00 give
                        // 12:00.
                        DateTime syncTimeMax = DateTime.MinValue;
                        foreach (SyncDevice device in group.GetDevices())
                        {
                            DateTime syncTime = device.GetSyncTimeBySyncTaskItem(i);
                            if (syncTime != DateTime.MinValue)
                                syncTimeMax = syncTimeMax < syncTime ? syncTime : syncTimeMax;
                        }
                        group.UpdateSyncTimeMax(i, syncTimeMax);
                    }
                    // The events are subscribed before the group is added to the dictionary. A
                    // second file with the same group name makes Groups.Add throw, which ends
                    // loading.
                    group.DeviceDeleted += new EventHandler<DeviceEventArgs>(sg_DeviceDeleted);
                    group.DeviceAdded += new EventHandler<DeviceEventArgs>(sg_DeviceAdded);
                    Groups.Add(group.GroupName, group);
                }
            }
            else
            {
                Directory.CreateDirectory(groupDirPath);
                SavePath = groupDirPath;
            } 
        }

        /// <summary>
        /// Handles a device leaving a group. If no devices are left, the group is removed and its
        /// files are deleted; otherwise the group is saved again to reflect the change.
        /// </summary>
        void sg_DeviceDeleted(object sender, DeviceEventArgs e)
        {
            SyncGroup group = sender as SyncGroup;
            if (group.GetDeviceCount() == 0)
            {
                // DeleteGroup raises GroupDeleted before the files below are deleted.
                this.DeleteGroup(group);
                //删除XML文件
                if (File.Exists(Path.Combine(SavePath, group.GroupName + ".xml")))
                    File.Delete(Path.Combine(SavePath, group.GroupName + ".xml"));
                //删除Config文件
                if (File.Exists(Path.Combine(ConfigDirPath, group.GroupName + ".xml")))
                    File.Delete(Path.Combine(ConfigDirPath,
                        group.GroupName + ".xml"));
                //删除同步文件夹内的文件以及删除文件夹
                string contentPath =
                     Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
                // This is the same fixed metadata folder below common documents that the client
                // clears.
                contentPath = Path.Combine(contentPath, "PELRAVEL//DataSync//MetaData");
                if (Directory.Exists(Path.Combine(contentPath, group.GroupName)))
                    Directory.Delete(Path.Combine(contentPath, group.GroupName), true);
            }
            else
            {
                group.SaveGroupToXML(SavePath, ConfigDirPath);
            }
        }

        void sg_DeviceAdded(object sender, DeviceEventArgs e)
        {
            SyncGroup group = sender as SyncGroup;
            // Every added device rewrites both the group file and the group's config file.
            group.SaveGroupToXML(SavePath, ConfigDirPath);
        }

        /// <summary>
        /// Keyed by GroupName; AddGroup, DeleteGroup and ContainsGroup all compare groups by name
        /// only.
        /// </summary>
        public Dictionary<string, SyncGroup> Groups
        {
            get;
            protected set;
        }

        /// <summary>
        /// Name of a loaded group whose IsPersonInfoBind flag is set. It stays null if no loaded
        /// group has the flag.
        /// </summary>
        public string PersonInfoBind
        {
            get;
            set;
        }

        public Guid LocalGUID
        {
            get;
            set;
        }


        public event EventHandler<GroupEventArgs> GroupAdded;
        public event EventHandler<GroupEventArgs> GroupDeleted;

        public void AddGroup(SyncGroup group)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            // A group whose name is already present is ignored: nothing is saved or subscribed,
            // and no event is raised.
            if (!Groups.ContainsKey(group.GroupName))
            {
                Groups.Add(group.GroupName, group);
                group.DeviceDeleted += new EventHandler<DeviceEventArgs>(sg_DeviceDeleted);
                group.DeviceAdded += new EventHandler<DeviceEventArgs>(sg_DeviceAdded);
                // The group is saved right after subscribing, so its files exist before GroupAdded
                // fires.
                group.SaveGroupToXML(SavePath, ConfigDirPath);
                if (GroupAdded != null)
                {
                    GroupAdded(this, new GroupEventArgs(group));
                }
            }
        }

        public void DeleteGroup(SyncGroup group)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            // Only the dictionary entry is removed here; the group's files stay on disk.
            if (Groups.ContainsKey(group.GroupName))
            {
                Groups.Remove(group.GroupName);
                if (GroupDeleted != null)
                {
                    GroupDeleted(this, new GroupEventArgs(group));
                }
            }
        }

        public bool ContainsGroup(SyncGroup group)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            return Groups.ContainsKey(group.GroupName);
        }

        /// <summary>
        /// Makes sure both folders exist, writes a group file only when it is missing, and rewrites
        /// every group's config file.
        /// </summary>
        public void SaveBack()
        {
            if (!Directory.Exists(SavePath))
                Directory.CreateDirectory(SavePath);
            if (!Directory.Exists(ConfigDirPath))
                Directory.CreateDirectory(ConfigDirPath);
            foreach (SyncGroup item in Groups.Values)
            {
                if(!item.IsGroupXMLExist(SavePath))
                    item.SaveGroup(SavePath);
                item.SaveGroupConfig(ConfigDirPath);
            }
        }

        /// <summary>
        /// Rewrites every group file but none of the config files.
        /// </summary>
        public void SaveGroup()
        {
            if (!Directory.Exists(SavePath))
                Directory.CreateDirectory(SavePath);
            foreach (SyncGroup group in Groups.Values)
            {
                group.SaveGroup(SavePath);
            }
        }

    }
}
