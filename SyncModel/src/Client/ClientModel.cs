/*
 * Holds one client's sync settings: which content kinds are synced, their folders, the last sync
 * time of each kind, and the paired server device. The constructor reads a device file (root
 * SyncObj, holding folder paths, names and a Server child) and then a separate config file (root
 * Config, holding sync flags and times). SaveDeviceInfo and SaveConfig write the same two layouts
 * back through AppendAttribute, under one shared lock. SaveBack either persists that pair or, when
 * no server is set, deletes both files and the group's metadata folder. CreatePath builds default
 * per-group folders inside the user's media folders.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using System.Xml.Linq;
using SyncLauncherLibrary;

namespace SyncModel.Client
{
    public class ClientModel : SyncGroupBase
    {
        /// <summary>
        /// Shared by SaveConfig, SaveDeviceInfo and SaveBack, so only one of them writes at a time.
        /// SaveBack calls the other two while already holding it; this works because a C# lock can
        /// be re-entered by the thread that holds it.
        /// </summary>
        private object LockSaveObj = new object();           //用于保存备份操作时的锁对象

        /// <summary>
        /// Path of the device file (root SyncObj). The constructor reads it, SaveDeviceInfo writes
        /// it and SaveBack may delete it.
        /// </summary>
        private string SavePath;
        /// <summary>
        /// Path of the config file (root Config). LoadConfigFile reads it, SaveConfig writes it and
        /// SaveBack may delete it.
        /// </summary>
        private string ConfigPath;

        /// <summary>
        /// Defaults that apply until a config file is loaded: contact, calendar and favorite
        /// syncing are off, while music, photo, video and folder syncing are on. LoadConfigFile
        /// overwrites them through the properties.
        /// </summary>
        public bool _isContactSync = false;
        public bool _isMusicSync = true;
        public bool _isPhotoSync = true;
        public bool _isVideoSync = true;
        public bool _isCalendarSync = false;
        public bool _isMyFavoriteSync = false;
        public bool _isSyncFolderSync = true;

        /// <summary>
        /// Backing fields for GroupName, DeviceName and ComputerName.
        /// </summary>
        public string _groupName;
        public string _deviceName;
        public string _computerName;
        /// <summary>
        /// 构造客户端配置类对象
        /// </summary>
        public ClientModel(string deviceFilePath, string configFilePath)
        {
            // Both paths are stored even when the device file is missing, so later saves still
            // know where to write.
            SavePath = deviceFilePath;
            ConfigPath = configFilePath;
            IsPersonInfoBind = true;
            // Without a device file nothing else is read, not even the config file, and every
            // field keeps its default.
            if (File.Exists(deviceFilePath))
            {
                FileStream stream = File.OpenRead(deviceFilePath);
                // DTD processing is prohibited, so a document type declaration in the file makes
                // loading fail instead of being processed.
                XmlReader reader = new XmlTextReader(stream) { DtdProcessing = DtdProcessing.Prohibit };
                XDocument xDoc;
                try
                {
                    xDoc = XDocument.Load(reader);
                }
                catch (Exception)
                {
                    // A file that is not well-formed XML leaves the object at its defaults and
                    // also skips the config file.
                    stream.Close();
                    return;
                }
                // The document is in memory now, so the file is closed whatever its content.
                stream.Close();
                // A missing SyncObj root skips the device fields but still goes on to load the
                // config file.
                XElement xe = xDoc.Element("SyncObj");
                if (null != xe)
                {
                    // Each attribute is read with no null check, so the SyncObj element must carry
                    // every one of these attributes.
                    MusicPath = xe.Attribute("MusicPath").Value;
                    PhotoPath = xe.Attribute("PhotoPath").Value;
                    VideoPath = xe.Attribute("VideoPath").Value;
                    SyncFolderPath = xe.Attribute("SyncFolderPath").Value;
                    // Convert.ToBoolean accepts the "True"/"False" text that SaveDeviceInfo writes
                    // with bool.ToString.
                    NotifyOnDelete =
                        Convert.ToBoolean(xe.Attribute("NotifyOnDelete").Value);
                    GroupName = xe.Attribute("GroupName").Value;
                    DeviceName = xe.Attribute("DeviceName").Value;
                    // Each Server child replaces Server, so when there are several the last one
                    // wins; SaveDeviceInfo writes only one.
                    foreach (var item in xe.Elements("Server"))
                    {
                        Guid serverGUID = Guid.Parse(item.Attribute("DeviceGUID").Value);
                        PlatformType pt =
                            (PlatformType)Convert.ToInt32(item.Attribute("PlatformTy").Value.ToString());
                        Server = SyncDevice.CreateDevice(serverGUID, pt);
                        Server.MachineName = item.Attribute("MachineName").Value;
                    }
                }
                // This runs only after a readable device file, so sync flags and times are loaded
                // only when a device record exists.
                LoadConfigFile(ConfigPath);
            }
            
        }

        /// <summary>
        /// Each sync-flag property raises PropertyChanged only when the value actually changes, so
        /// loading a config that matches the current values raises no events.
        /// </summary>
        public bool IsContactSync
        {
            get { return _isContactSync; }
            set
            {
                if (_isContactSync != value)
                {
                    _isContactSync = value;
                    OnPropertyChanged("IsContactSync");
                }
            }
        }

        public bool IsCalendarSync
        {
            get { return _isCalendarSync; }
            set
            {
                if (_isCalendarSync != value)
                {
                    _isCalendarSync = value;
                    OnPropertyChanged("IsCalendarSync");
                }
            }
        }

        public bool IsMyFavoriteSync
        {
            get { return _isMyFavoriteSync; }
            set
            {
                if (_isMyFavoriteSync != value)
                {
                    _isMyFavoriteSync = value;
                    OnPropertyChanged("IsMyFavoriteSync");
                }
            }
        }

        public bool IsMusicSync
        {
            get { return _isMusicSync; }
            set
            {
                if (_isMusicSync != value)
                {
                    _isMusicSync = value;
                    OnPropertyChanged("IsMusicSync");
                }
            }
        }

        public bool IsPhotoSync
        {
            get { return _isPhotoSync; }
            set
            {
                if (_isPhotoSync != value)
                {
                    _isPhotoSync = value;
                    OnPropertyChanged("IsPhotoSync");
                }
            }
        }

        public bool IsVideoSync
        {
            get { return _isVideoSync; }
            set
            {
                if (_isVideoSync != value)
                {
                    _isVideoSync = value;
                    OnPropertyChanged("IsVideoSync");
                }
            }
        }

        public bool IsSyncFolderSync
        {
            get { return _isSyncFolderSync; }
            set
            {
                if (_isSyncFolderSync != value)
                {
                    _isSyncFolderSync = value;
                    OnPropertyChanged("IsSyncFolderSync");
                }
            }
        }

        /// <summary>
        /// A client keeps just one time per content kind, so each of these ...Max properties
        /// returns the matching sync time unchanged.
        /// </summary>
        public override DateTime ContactSyncTimeMax
        {
            get { return ContactSyncTime; }
        }

        public override DateTime CalendarSyncTimeMax
        {
            get { return CalendarSyncTime; }
        }

        public override DateTime MyFavoriteSyncTimeMax
        {
            get { return MyFavoriteSyncTime; }
        }

        public override DateTime MusicSyncTimeMax
        {
            get { return MusicSyncTime; }
        }

        public override DateTime PhotoSyncTimeMax
        {
            get
            {
                return PhotoSyncTime;
            }
        }

        public override DateTime VideoSyncTimeMax
        {
            get
            {
                return VideoSyncTime;
            }
        }

        public override DateTime SyncFolderSyncTimeMax
        {
            get
            {
                return SyncFolderSyncTime;
            }
        }

        /// <summary>
        /// The paired server device, rebuilt from the device file's Server element. While it is
        /// null, SaveConfig and SaveDeviceInfo write nothing, and SaveBack deletes the stored state
        /// instead of saving it.
        /// </summary>
        public SyncDevice Server
        {
            get;
            set;
        }

        /// <summary>
        /// Unlike the flag properties, these three setters raise PropertyChanged on every
        /// assignment, even when the value does not change.
        /// </summary>
        public string GroupName
        {
            get
            {
                return _groupName;
            }
            set
            {
                _groupName = value;
                OnPropertyChanged("GroupName");
            }
        }
        public string DeviceName
        {
            get
            {
                return _deviceName;
            }
            set
            {
                _deviceName = value;
                OnPropertyChanged("DeviceName");
            }
        }
        public string ComputerName
        {
            get
            {
                return _computerName;
            }
            set
            {
                _computerName = value;
                OnPropertyChanged("ComputerName");
            }
        }

        /// <summary>
        /// 保存配置文件
        /// </summary>
        public void SaveConfig()
        {
            // No config file is written while Server is null.
            if (null == this.Server)
                return;
            lock (LockSaveObj)
            {
                // Any exception while building or saving is swallowed, so callers get no sign that
                // a save failed.
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    XmlNode xmlConfig = xmlDoc.CreateElement("Config");
                    xmlDoc.AppendChild(xmlConfig);

                    //IsContactSync
                    AppendAttribute(xmlDoc, xmlConfig, "IsContactSync", this.IsContactSync.ToString());
                    AppendAttribute(xmlDoc, xmlConfig, "IsCalendarSync", this.IsCalendarSync.ToString());
                    AppendAttribute(xmlDoc, xmlConfig, "IsMyFavoriteSync", this.IsMyFavoriteSync.ToString());
                    AppendAttribute(xmlDoc, xmlConfig, "IsMusicSync", this.IsMusicSync.ToString());
                    AppendAttribute(xmlDoc, xmlConfig, "IsPhotoSync", this.IsPhotoSync.ToString());
                    AppendAttribute(xmlDoc, xmlConfig, "IsVideoSync", this.IsVideoSync.ToString());
                    AppendAttribute(xmlDoc, xmlConfig, "IsSyncFolderSync", this.IsSyncFolderSync.ToString());

                    // Each time is stored as its tick count in decimal text. LoadConfigFile parses
                    // that number and turns it back into a DateTime with DateTime.FromBinary.
                    AppendAttribute(xmlDoc, xmlConfig, "ContactSyncTime", this.ContactSyncTime.Ticks.ToString());
                    AppendAttribute(xmlDoc, xmlConfig, "CalendarSyncTime", this.CalendarSyncTime.Ticks.ToString());
                    AppendAttribute(xmlDoc, xmlConfig, "MyFavoriteSyncTime", this.MyFavoriteSyncTime.Ticks.ToString());
                    AppendAttribute(xmlDoc, xmlConfig, "MusicSyncTime", this.MusicSyncTime.Ticks.ToString());
                    AppendAttribute(xmlDoc, xmlConfig, "PhotoSyncTime", this.PhotoSyncTime.Ticks.ToString());
                    AppendAttribute(xmlDoc, xmlConfig, "VideoSyncTime", this.VideoSyncTime.Ticks.ToString());
                    AppendAttribute(xmlDoc, xmlConfig, "SyncFolderSyncTime", this.SyncFolderSyncTime.Ticks.ToString());

                    // Save replaces the whole file, so every flag and time is rewritten together.
                    xmlDoc.Save(ConfigPath);
                }
                catch { }
            }
        }

        /// <summary>
        /// 保存当前配置信息
        /// </summary>
        public void SaveDeviceInfo()
        {
            if (null == this.Server)
                return;
            lock (LockSaveObj)
            {
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    XmlNode xmlSyncObj = xmlDoc.CreateElement("SyncObj");
                    xmlDoc.AppendChild(xmlSyncObj);

                    //MusicPath
                    AppendAttribute(xmlDoc, xmlSyncObj,
                        "MusicPath", MusicPath);
                    //PhotoPath
                    AppendAttribute(xmlDoc, xmlSyncObj,
                        "PhotoPath", PhotoPath);
                    //VideoPath
                    AppendAttribute(xmlDoc, xmlSyncObj,
                        "VideoPath", VideoPath);
                    //SyncFolder
                    AppendAttribute(xmlDoc, xmlSyncObj,
                        "SyncFolderPath", SyncFolderPath);

                    //NotifyOnDelete
                    AppendAttribute(xmlDoc, xmlSyncObj,
                        "NotifyOnDelete", NotifyOnDelete.ToString());

                    // When no computer name has been set, the local machine name is written in its
                    // place.
                    if (!string.IsNullOrEmpty(ComputerName))
                    {
                        AppendAttribute(xmlDoc, xmlSyncObj,
                            "ComputerName", ComputerName);
                    }
                    else
                    {
                        AppendAttribute(xmlDoc, xmlSyncObj,
                            "ComputerName", Environment.MachineName);
                    }
                    //GroupName
                    if (!string.IsNullOrEmpty(GroupName) ||
                        !string.IsNullOrEmpty(DeviceName))
                    {
                        // This branch runs when either name is set, and both names are written as
                        // they stand.
                        AppendAttribute(xmlDoc, xmlSyncObj,
                            "GroupName", GroupName);
                        AppendAttribute(xmlDoc, xmlSyncObj,
                            "DeviceName", DeviceName);
                    }
                    else
                    {
                        // Both names are null or empty here, so both attributes are written as
                        // empty strings.
                        AppendAttribute(xmlDoc, xmlSyncObj,
                            "GroupName", string.Empty);
                        AppendAttribute(xmlDoc, xmlSyncObj,
                            "DeviceName", string.Empty);
                    }

                    // The single Server child carries the GUID, the platform as an integer and the
                    // machine name. These are the three values the constructor needs to rebuild
                    // Server through SyncDevice.CreateDevice.
                    XmlNode xmlNodeServer = xmlDoc.CreateElement("Server");

                    //deviceGUID
                    AppendAttribute(xmlDoc, xmlNodeServer, "DeviceGUID", this.Server.DeviceGUID.ToString());
                    //platformtype
                    AppendAttribute(xmlDoc, xmlNodeServer, "PlatformTy", Convert.ToInt32(this.Server.PlatformTy).ToString());
                    //server name
                    AppendAttribute(xmlDoc, xmlNodeServer, "MachineName", this.Server.MachineName);
                    xmlSyncObj.AppendChild(xmlNodeServer);
                    // The file is written only after the whole document has been built in memory,
                    // so an exception while building leaves the old file untouched.
                    xmlDoc.Save(SavePath);
                }
                catch { }
            }
        }

        /// <summary>
        /// 当连接设备发生改变的时候需要获取
        /// </summary>
        public void SaveBack()
        {
            // The lock is held across the whole step, so no other save through this object can
            // write a file between the existence checks and the writes or deletes below.
            lock (LockSaveObj)
            {
                try
                {
                    if (null != this.Server)
                    {
                        // With a server set, the device file is written only when it is missing,
                        // while the config file is rewritten every time.
                        if (!File.Exists(SavePath))
                            this.SaveDeviceInfo();
                        this.SaveConfig();
                    }
                    else
                    {
                        // With no server, the stored pairing is undone in this order: both files
                        // are deleted, then the group's metadata folder, then the stored MAC
                        // address through SettingHelper.
                        if (File.Exists(SavePath))
                            File.Delete(SavePath);
                        if (File.Exists(ConfigPath))
                            File.Delete(ConfigPath);
                        string contentPath =
                            Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
                        // The metadata root is a fixed folder below the common documents folder.
                        // The group's own folder inside it is deleted recursively, together with
                        // all its contents.
                        contentPath = Path.Combine(contentPath, "PELRAVEL//DataSync//MetaData");
                        // A null or empty GroupName skips the folder delete, because an empty
                        // name would point Path.Combine at the MetaData root itself.
                        if (!string.IsNullOrEmpty(GroupName))
                            if (Directory.Exists(Path.Combine(contentPath, GroupName)))
                                Directory.Delete(Path.Combine(contentPath, GroupName), true);
                        SyncLauncherLibrary.SettingHelper.ClearMacAddress();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// 创建一个新的分组模板
        /// </summary>
        public void CreatePath()
        {
            // Nothing happens without a group name, since each folder is named after the group.
            if (!string.IsNullOrEmpty(GroupName))
            {
                // Folders are set up only when IsValid is false; otherwise the existing paths are
                // kept.
                if (!this.IsValid)
                {
                    // Example: GroupName "Trip" gives a Trip folder inside the user's Music
                    // folder, which is created if missing and then becomes MusicPath. Photos,
                    // videos and the sync folder follow the same pattern in Pictures, Videos and
                    // the personal documents folder.
                    string musicGroupPath =
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                            GroupName);
                    if (!Directory.Exists(musicGroupPath))
                        Directory.CreateDirectory(musicGroupPath);
                    this.MusicPath = musicGroupPath;
                    string photoGroupPath =
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                            GroupName);
                    if (!Directory.Exists(photoGroupPath))
                        Directory.CreateDirectory(photoGroupPath);
                    this.PhotoPath = photoGroupPath;
                    string videoGroupPath =
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                            GroupName);
                    if (!Directory.Exists(videoGroupPath))
                        Directory.CreateDirectory(videoGroupPath);
                    this.VideoPath = videoGroupPath;
                    string syncFolderGroupPath =
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                            GroupName);
                    // Environment.SpecialFolder.Personal is the user's documents folder.
                    if (!Directory.Exists(syncFolderGroupPath))
                        Directory.CreateDirectory(syncFolderGroupPath);
                    this.SyncFolderPath = syncFolderGroupPath;
                }
            }
        }

        /// <summary>
        /// 从配置文件中加载客户端模型设置
        /// </summary>
        /// <param name="configFile">工作路径下的"ClientModel"</param>
        private void LoadConfigFile(string configFile)
        {
            // A missing config file leaves the flags and times at their current values.
            if (!File.Exists(configFile))
            {
                return;
            }
            try
            {
                // The using block closes the stream even when parsing throws.
                using (FileStream stream = File.OpenRead(configFile))
                {
                    // Document type declarations are prohibited here as well.
                    XmlReader reader = new XmlTextReader(stream) { DtdProcessing = DtdProcessing.Prohibit };
                    XDocument xDoc = XDocument.Load(reader);

                    // A missing Config root or attribute throws, and the catch below swallows it.
                    // Any properties assigned before the failure keep their new values.
                    XElement xe = xDoc.Element("Config");
                    // Assigning through the properties rather than the fields raises
                    // PropertyChanged for every flag that differs from its current value.
                    this.IsContactSync =
                        Convert.ToBoolean(xe.Attribute("IsContactSync").Value.ToString());
                    this.IsCalendarSync =
                        Convert.ToBoolean(xe.Attribute("IsCalendarSync").Value.ToString());
                    this.IsMyFavoriteSync =
                        Convert.ToBoolean(xe.Attribute("IsMyFavoriteSync").Value.ToString());
                    this.IsMusicSync =
                        Convert.ToBoolean(xe.Attribute("IsMusicSync").Value.ToString());
                    this.IsPhotoSync =
                        Convert.ToBoolean(xe.Attribute("IsPhotoSync").Value.ToString());
                    this.IsVideoSync =
                        Convert.ToBoolean(xe.Attribute("IsVideoSync").Value.ToString());
                    this.IsSyncFolderSync =
                       Convert.ToBoolean(xe.Attribute("IsSyncFolderSync").Value.ToString());

                    // Each time's decimal text, as written by SaveConfig, is parsed into a 64-bit
                    // value before it is converted.
                    this.ContactSyncTime = DateTime.FromBinary(Convert.ToInt64(xe.Attribute("ContactSyncTime").Value.ToString()));
                    this.CalendarSyncTime = DateTime.FromBinary(Convert.ToInt64(xe.Attribute("CalendarSyncTime").Value.ToString()));
                    this.MyFavoriteSyncTime = DateTime.FromBinary(Convert.ToInt64(xe.Attribute("MyFavoriteSyncTime").Value.ToString()));
                    this.MusicSyncTime = DateTime.FromBinary(Convert.ToInt64(xe.Attribute("MusicSyncTime").Value.ToString()));
                    this.PhotoSyncTime = DateTime.FromBinary(Convert.ToInt64(xe.Attribute("PhotoSyncTime").Value.ToString()));
                    this.VideoSyncTime = DateTime.FromBinary(Convert.ToInt64(xe.Attribute("VideoSyncTime").Value.ToString()));
                    this.SyncFolderSyncTime = DateTime.FromBinary(Convert.ToInt64(xe.Attribute("SyncFolderSyncTime").Value.ToString()));
                }
            }
            catch
            {
                // do nothing
            }
        }

        /// <summary>
        /// Adds one string attribute to node. XmlAttributeCollection.Append replaces an existing
        /// attribute of the same name, so if a name is added twice the last value is kept.
        /// </summary>
        private void AppendAttribute(XmlDocument xml, XmlNode node, string attributeName, string value)
        {
            XmlAttribute xmlAttribute = xml.CreateAttribute(attributeName);
            xmlAttribute.Value = value;
            node.Attributes.Append(xmlAttribute);
        }

    }
}
