/*
 * Keeps one sync group: its name, its devices, and a sync policy, a last sync time and a maximum
 * sync time for each of seven data kinds, plus the local media folders. Devices enter through
 * AddDevice, which caps the list at MAX_DEVICE_COUNT and raises DeviceAdded. Two XML files persist
 * the group: SaveGroup writes the name, paths and device identities, and SaveGroupConfig writes
 * policies, times and the password. CreateGroupFromXML rebuilds the group and its devices from the
 * first file, then LoadGroupConfFile matches the config entries to those devices by GUID, so the
 * two loads must run in that order. Exceptions inside the load and save steps are caught and
 * dropped, which can leave partial results.
 */
namespace SyncModel.Server
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;
        
    /// <summary>
    /// 纪录同步组的同步策略
    /// </summary>
    public class SyncGroup : SyncGroupBase
    {
        /// <summary>
        /// AddDevice checks this before testing for duplicates. With the value 1, once one device
        /// is in the list, any further AddDevice call throws ArgumentOutOfRangeException, even for
        /// the device already present.
        /// </summary>
        private readonly int MAX_DEVICE_COUNT = 1;

        /// <summary>
        /// Backing field for SyncPolicyCol. The getter creates it on first use, and the constructor
        /// fills it through that getter.
        /// </summary>
        public  ObservableCollection<SyncPolicy> _syncPolicyCol;

        /// <summary>
        /// SaveGroup and SaveGroupConfig both lock this object, so two saves of the same instance
        /// run one after the other. It does not order saves across different SyncGroup instances.
        /// </summary>
        Object LockSaveObj = new object();
        /// <summary>
        /// 工厂方法
        /// 顶级设备产生SyncGroup
        /// </summary>
        /// <param name="groupName"></param>
        /// <returns></returns>
        public static SyncGroup CreateGroup(string groupName)
        {
            // Only null is rejected. An empty name is accepted, but CreatePath then does nothing
            // and the saved files are named just ".xml".
            if (groupName == null)
            {
                throw new ArgumentNullException("groupName");
            }

            SyncGroup ret = new SyncGroup();

            ret.GroupName = groupName;

            return ret;
        }

        /// <summary>
        /// Protected, so outside code builds groups through CreateGroup or CreateGroupFromXML.
        /// Devices starts as an empty list here, and the other members call Devices.Count and
        /// Contains on it without a null check.
        /// </summary>
        protected SyncGroup()
        {
            if (Devices == null)
            {
                Devices = new List<SyncDevice>();
            }

            // Offers four SyncPolicy values as selectable options, in this order; LocalPriority
            // and ServerPriority are not added. The per-kind policy properties are separate and
            // start at OnTime, the enum's zero value.
            SyncPolicyCol.Add(SyncPolicy.OnServer);
            SyncPolicyCol.Add(SyncPolicy.OnClient);
            SyncPolicyCol.Add(SyncPolicy.OnTime);
            SyncPolicyCol.Add(SyncPolicy.AskMe);
        }

        #region 成员属性
        /// <summary>
        /// 同步组的名称
        /// </summary>
        public string GroupName
        {
            get;
            private set;
        }

        /// <summary>
        /// 同步组的设备列表
        /// </summary>
        private List<SyncDevice> Devices
        {
            get;
            set;
        }

        /// <summary>
        /// 联系人的同步策略
        /// </summary>
        public SyncPolicy ContactPolicy
        {
            // Like the other six policy properties, this raises no change notification;
            // SaveGroupConfig persists it as its integer value.
            get;
            set;
        }

        /// <summary>
        /// 日程安排的同步策略
        /// </summary>
        public SyncPolicy CalendarPolicy
        {
            get;
            set;
        }

        /// <summary>
        /// 个人信息的同步策略
        /// </summary>
        public SyncPolicy MyFavoritePolicy
        {
            get;
            set;
        }

        /// <summary>
        /// 音乐的同步策略
        /// </summary>
        public SyncPolicy MusicPolicy
        {
            get;
            set;
        }

        /// <summary>
        /// 照片的同步策略
        /// </summary>
        public SyncPolicy PhotoPolicy
        {
            get;
            set;
        }

        /// <summary>
        /// 视频的同步策略
        /// </summary>
        public SyncPolicy VideoPolicy
        {
            get;
            set;
        }

        /// <summary>
        /// 同步共享网盘的同步策略
        /// </summary>
        public SyncPolicy SyncFolderPolicy
        {
            get;
            set;
        }
        /// <summary>
        /// 同步策略选项
        /// </summary>
        public ObservableCollection <SyncPolicy > SyncPolicyCol
        {
            get
            {
                // Because of this lazy creation the getter never returns null. After a null is
                // assigned through the setter, the next read swaps in a fresh empty collection.
                if (_syncPolicyCol == null)
                {
                    _syncPolicyCol = new ObservableCollection<SyncPolicy> ();
                }

                return _syncPolicyCol;
            }
            set
            {
                _syncPolicyCol = value;
                // Only replacing the whole collection raises this notification; adding or removing
                // items is reported by the collection's own CollectionChanged event.
                OnPropertyChanged("SyncPolicyCol");
            }
        }
        /// <summary>
        /// 数据连接联系人最长的同步时间
        /// </summary>
        public override DateTime ContactSyncTimeMax
        {
            // Each of the seven SyncTimeMax overrides stores its value in a private field and
            // raises a change notification with its own property name. UpdateSyncTimeMax writes
            // through them, so its updates are announced too.
            get
            {
                return _contactSyncTimeMax;
            }
            set
            {
                _contactSyncTimeMax = value;
                OnPropertyChanged("ContactSyncTimeMax");
            }
        }

        /// <summary>
        /// 数据连接额日程安排最长的同步时间
        /// </summary>
        public override DateTime CalendarSyncTimeMax
        {
            get
            {
                return _calendarSyncTimeMax;
            }
            set
            {
                _calendarSyncTimeMax = value;
                OnPropertyChanged("CalendarSyncTimeMax");
            }
        }

        /// <summary>
        /// 数据连接私人信息最长的同步时间
        /// </summary>
        public override DateTime MyFavoriteSyncTimeMax
        {
            get
            {
                return _myFavoriteSyncTimeMax;
            }
            set
            {
                _myFavoriteSyncTimeMax = value;
                OnPropertyChanged("MyFavoriteSyncTimeMax");
            }
        }

        /// <summary>
        /// 数据连接音乐最长的同步时间
        /// </summary>
        public override DateTime MusicSyncTimeMax
        {
            get
            {
                return _musicSyncTimeMax;
            }
            set
            {
                _musicSyncTimeMax = value;
                OnPropertyChanged("MusicSyncTimeMax");
            }
        }

        /// <summary>
        /// 数据连接照片最长的同步时间
        /// </summary>
        public override DateTime PhotoSyncTimeMax
        {
            get
            {
                return _photoSyncTimeMax;
            }
            set
            {
                _photoSyncTimeMax = value;
                OnPropertyChanged("PhotoSyncTimeMax");
            }
        }

        /// <summary>
        /// 数据连接视频最大的同步时间
        /// </summary>
        public override DateTime VideoSyncTimeMax
        {
            get
            {
                return _videoSyncTimeMax;
            }
            set
            {
                _videoSyncTimeMax = value;
                OnPropertyChanged("VideoSyncTimeMax");
            }
        }

        /// <summary>
        /// 数据连接同步共享网盘最长的同步时间
        /// </summary>
        public override DateTime SyncFolderSyncTimeMax
        {
            get
            {
                return _syncFolderSyncTimeMax;
            }
            set
            {
                _syncFolderSyncTimeMax = value;
                OnPropertyChanged("SyncFolderSyncTimeMax");
            }
        }

        /// <summary>
        /// 登陆是否用密码
        /// </summary>
        public bool UsePassWord
        {
            // This only sets the flag; the text itself is in PassWord, which raises no
            // notification. SaveGroupConfig writes both.
            get
            {
                return _usePassword;
            }
            set
            {
                _usePassword = value;
                OnPropertyChanged("UsePassWord");
            }
        }
        /// <summary>
        /// 登陆密码
        /// </summary>
        public string PassWord
        {
            // Held as plain text in memory. SaveGroupConfig encrypts it with DPAPI for the current
            // Windows user when writing, and LoadGroupConfFile decrypts it when reading.
            get;
            set;
        }

        /// <summary>
        /// 是否允许个人信息绑定
        /// </summary>
        public bool AllowPIBind
        {
            get;
            set;
        }

        /// <summary>
        /// DateTime fields start at DateTime.MinValue (0 ticks) until they are set.
        /// </summary>
        private DateTime _contactSyncTimeMax;
        private DateTime _calendarSyncTimeMax;
        private DateTime _myFavoriteSyncTimeMax;
        private DateTime _musicSyncTimeMax;
        private DateTime _photoSyncTimeMax;
        private DateTime _videoSyncTimeMax;
        private DateTime _syncFolderSyncTimeMax;
        private bool _usePassword;

        #endregion

        /// <summary>
        /// 定义设备被添加的事件
        /// </summary>
        public event EventHandler<DeviceEventArgs> DeviceAdded;

        /// <summary>
        /// 定义设备被删除的事件
        /// </summary>
        public event EventHandler<DeviceEventArgs> DeviceDeleted;

        /// <summary>
        /// 添加设备到Group
        /// </summary>
        /// <param name="device"></param>
        public void AddDevice(SyncDevice device)
        {
            // The checks run in this order: null, then the size cap, then duplicates. So the cap
            // is tested even for a device already in the list.
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            if (Devices.Count >= MAX_DEVICE_COUNT)
            {
                throw new ArgumentOutOfRangeException("Devices", Devices, "Max Count is " + MAX_DEVICE_COUNT);
            }

            // Contains uses the default equality comparer, so a device counts as present when
            // SyncDevice's Equals says so, which is reference equality unless Equals is
            // overridden.
            if (!Devices.Contains(device))
            {
                Devices.Add(device);
                // The event fires after the list has changed, so handlers calling GetDeviceCount
                // or ContainDevice already see the new device. An exception thrown by a handler
                // reaches the AddDevice caller, with the device still added.
                if (DeviceAdded != null)
                {
                    DeviceAdded(this, new DeviceEventArgs(device));
                }
            }
        }

        /// <summary>
        /// 从Group中删除设备
        /// </summary>
        /// <param name="device"></param>
        public void DeleteDevice(SyncDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            // Deleting a device that is not in the list does nothing and raises no event;
            // DeviceDeleted fires only after a real removal.
            if (Devices.Contains(device))
            {
                Devices.Remove(device);
                if (DeviceDeleted != null)
                {
                    DeviceDeleted(this, new DeviceEventArgs(device));
                }
            }
        }

        /// <summary>
        /// 得到设备数量
        /// </summary>
        /// <returns></returns>
        public int GetDeviceCount()
        {
            return Devices.Count;
        }

        /// <summary>
        /// 判断是否设备已经添加到Group
        /// 使用Device的==运算
        /// </summary>
        /// <param name="device"></param>
        public bool ContainDevice(SyncDevice device)
        {
            // Matches through List.Contains, and so through Equals, the same way as AddDevice and
            // DeleteDevice.
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            return Devices.Contains(device);
        }

        /// <summary>
        /// 通过guid得到SyncDevice
        /// </summary>
        /// <param name="guid"></param>
        public SyncDevice GetDeviceByGuid(Guid guid)
        {
            // A linear scan that returns the first device whose GUID matches, or null.
            // LoadGroupConfFile relies on that null to skip config entries for devices not in the
            // group.
            foreach (SyncDevice dev in Devices)
            {
                if (dev.DeviceGUID.Equals(guid))
                {
                    return dev;
                }
            }

            return null;
        }

        /// <summary>
        /// 更新最后同步时间
        /// </summary>
        /// <param name="syncTaskItem"></param>
        /// <param name="dt"></param>
        public void UpdateSyncTime(int syncTaskItem, DateTime dt)
        {
            // All four time accessors share this fixed index map: 0 Contact, 1 Calendar, 2
            // MyFavorite, 3 Music, 4 Photo, 5 Video, 6 SyncFolder. Any other value changes
            // nothing.
            switch (syncTaskItem)
            {
                case 0:
                    ContactSyncTime = dt;
                    break;
                case 1:
                    CalendarSyncTime = dt;
                    break;
                case 2:
                    MyFavoriteSyncTime = dt;
                    break;
                case 3:
                    MusicSyncTime = dt;
                    break;
                case 4:
                    PhotoSyncTime = dt;
                    break;
                case 5:
                    VideoSyncTime = dt;
                    break;
                case 6:
                    SyncFolderSyncTime = dt;
                    break;
            }
        }

        /// <summary>
        /// 通过类型获得上次同步时间
        /// </summary>
        /// <param name="syncTaskItem"></param>
        public DateTime GetSyncTimeBySyncTaskItem(int syncTaskItem)
        {
            // For example, 4 returns PhotoSyncTime. An unknown index such as 7 falls through to
            // new DateTime(), which is DateTime.MinValue with 0 ticks, the same value as a time
            // never set.
            switch (syncTaskItem)
            {
                case 0:
                    return ContactSyncTime;
                case 1:
                    return CalendarSyncTime;
                case 2:
                    return MyFavoriteSyncTime;
                case 3:
                    return MusicSyncTime;
                case 4:
                    return PhotoSyncTime;
                case 5:
                    return VideoSyncTime;
                case 6:
                    return SyncFolderSyncTime;
                default:
                    break;
            }

            return new DateTime();
        }
        /// <summary>
        /// 更新最长同步时间
        /// </summary>
        /// <param name="syncTaskItem"></param>
        /// <param name="dt"></param>
        public void UpdateSyncTimeMax(int syncTaskItem, DateTime dt)
        {
            // Uses the same index map as UpdateSyncTime, but writes through the SyncTimeMax
            // overrides, so each accepted index raises a property change.
            switch (syncTaskItem)
            {
                case 0:
                    ContactSyncTimeMax = dt;
                    break;
                case 1:
                    CalendarSyncTimeMax = dt;
                    break;
                case 2:
                    MyFavoriteSyncTimeMax = dt;
                    break;
                case 3:
                    MusicSyncTimeMax = dt;
                    break;
                case 4:
                    PhotoSyncTimeMax = dt;
                    break;
                case 5:
                    VideoSyncTimeMax = dt;
                    break;
                case 6:
                    SyncFolderSyncTimeMax = dt;
                    break;
            }
        }

        /// <summary>
        /// 通过类型获得最长同步时间
        /// </summary>
        /// <param name="syncTaskItem"></param>
        public DateTime GetSyncTimeBySyncTaskItemMax(int syncTaskItem)
        {
            // Mirrors GetSyncTimeBySyncTaskItem for the maximum times, with the same
            // DateTime.MinValue result for unknown indexes.
            switch (syncTaskItem)
            {
                case 0:
                    return ContactSyncTimeMax;
                case 1:
                    return CalendarSyncTimeMax;
                case 2:
                    return MyFavoriteSyncTimeMax;
                case 3:
                    return MusicSyncTimeMax;
                case 4:
                    return PhotoSyncTimeMax;
                case 5:
                    return VideoSyncTimeMax;
                case 6:
                    return SyncFolderSyncTimeMax;
                default:
                    break;
            }

            return new DateTime();
        }

        /// <summary>
        /// 得到所有Device，一个拷贝，不能改变原来的
        /// </summary>
        /// <returns></returns>
        public List<SyncDevice> GetDevices()
        {
            // Returns a new list, so callers can add or remove items without changing the group.
            // The SyncDevice objects themselves are shared, and both save methods iterate this
            // copy.
            if (Devices != null)
            {
                return new List<SyncDevice>(Devices);
            }
            else
            {
                return new List<SyncDevice>();
            }
        }

        /// <summary>
        /// 创建同步路径
        /// </summary>
        public void CreatePath()
        {
            // Runs only for a non-empty GroupName while IsValid is false. For a group named
            // "Home", the music path becomes the user's My Music folder combined with "Home", and
            // likewise for My Pictures, My Videos and Personal (Documents).
            if (!string.IsNullOrEmpty(GroupName) && (!IsValid))
            {

                string musicPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), GroupName);
                // An IO or permission error from CreateDirectory is not caught here; it propagates
                // and leaves the paths after it unassigned.
                if (!Directory.Exists(musicPath))
                {
                    Directory.CreateDirectory(musicPath);
                }
                MusicPath = musicPath;

                string photoPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), GroupName);
                if (!Directory.Exists(photoPath))
                {
                    Directory.CreateDirectory(photoPath);
                }
                PhotoPath = photoPath;

                string videoPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), GroupName);
                if (!Directory.Exists(videoPath))
                {
                    Directory.CreateDirectory(videoPath);
                }
                VideoPath = videoPath;

                string syncFolderPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), GroupName);
                if (!Directory.Exists(syncFolderPath))
                {
                    Directory.CreateDirectory(syncFolderPath);
                }
                SyncFolderPath = syncFolderPath;

            }

        }

        /// <summary>
        /// Rebuilds a group from the file SaveGroup wrote, then applies the config from
        /// configDirPath\&lt;GroupName&gt;.xml. It returns null if reading fails before CreateGroup
        /// runs. A later failure returns the partly filled group, and the config is still applied
        /// if configFilePath was already set.
        /// </summary>
        public static SyncGroup CreateGroupFromXML(string groupFilePath, string configDirPath)
        {
            SyncGroup sg = null;
            string configFilePath = string.Empty;
            try
            {
                using (FileStream fs = File.OpenRead(groupFilePath))
                {
                    // Setting XmlResolver to null stops the reader from fetching external entities
                    // or DTDs that the file refers to.
                    XmlReader xmlReader = new XmlTextReader(fs) { XmlResolver = null };

                    XElement sgElement = XDocument.Load(xmlReader).Element("SyncGroup");
                    // A missing root element or attribute makes this line throw
                    // NullReferenceException, which the empty catch below swallows.
                    string groupName = sgElement.Attribute("GroupName").Value;
                    sg = CreateGroup(groupName);
                    // shortID must parse as a 32-bit integer. A non-numeric or out-of-range value
                    // throws FormatException or OverflowException and ends the load here, with the
                    // group already created.
                    sg.shortID = Convert.ToInt32(sgElement.Attribute("shortID").Value.ToString());
                    sg.MusicPath = sgElement.Attribute("MusicPath").Value;
                    sg.PhotoPath = sgElement.Attribute("PhotoPath").Value;
                    sg.VideoPath = sgElement.Attribute("VideoPath").Value;
                    sg.SyncFolderPath = sgElement.Attribute("SyncFolderPath").Value;

                    configFilePath = System.IO.Path.Combine(configDirPath, groupName + ".xml");

                    // Each SyncDevice element becomes a device through AddDevice, so the cap
                    // applies. With MAX_DEVICE_COUNT at 1, a second element throws, and the catch
                    // drops it along with any elements after it.
                    foreach (XElement element in sgElement.Elements("SyncDevice"))
                    {
                        Guid guid = Guid.Parse(element.Attribute("DeviceGUID").Value);
                        // The platform is stored as the enum's integer value, and the cast does
                        // not check that the number is a defined PlatformType member.
                        PlatformType pt = (PlatformType)Convert.ToInt32(element.Attribute("PlatformTy").Value.ToString());
                        SyncDevice device = SyncDevice.CreateDevice(guid, pt);
                        device.MachineName = element.Attribute("MachineName").Value;
                        device.ComputerName = element.Attribute("ComputerName").Value;
                        sg.AddDevice(device);
                    }
                }
            }
            catch
            { }

            // Called outside the try so the config is applied to whatever was loaded. It must come
            // after the device loop because it looks up devices by GUID among those already added.
            LoadGroupConfFile(configFilePath, sg);

            return sg;
        }


        /// <summary>
        /// 读取组配置和设备同步时间
        /// </summary>
        /// <param name="configFilePath"></param>
        /// <param name="sg"></param>
        private static void LoadGroupConfFile(string configFilePath, SyncGroup sg)
        {
            // There is nothing to do without a group or a path. CreateGroupFromXML passes an empty
            // path when it failed before reading GroupName.
            if ((sg == null) || (string.IsNullOrEmpty(configFilePath)))
            {
                return;
            }
            if (File.Exists(configFilePath))
            {
                // Attributes are applied in the order below. If one is missing or malformed, the
                // exception skips the rest, so the group keeps the values read so far and its
                // defaults for the others.
                try
                {
                    using (FileStream fs = File.OpenRead(configFilePath))
                    {
                        XmlReader xmlReader = new XmlTextReader(fs) { XmlResolver = null };

                        XElement sgElement = XDocument.Load(xmlReader).Element("SyncGroup");

                        // Policies are stored as SyncPolicy integers, so 3 reads back as AskMe;
                        // the cast does not reject numbers outside the enum.
                        sg.ContactPolicy = (SyncPolicy)Convert.ToInt32(sgElement.Attribute("ContactPolicy").Value.ToString());
                        sg.CalendarPolicy = (SyncPolicy)Convert.ToInt32(sgElement.Attribute("CalendarPolicy").Value.ToString());
                        sg.MyFavoritePolicy = (SyncPolicy)Convert.ToInt32(sgElement.Attribute("MyFavoritePolicy").Value.ToString());
                        sg.MusicPolicy = (SyncPolicy)Convert.ToInt32(sgElement.Attribute("MusicPolicy").Value.ToString());
                        sg.PhotoPolicy = (SyncPolicy)Convert.ToInt32(sgElement.Attribute("PhotoPolicy").Value.ToString());
                        sg.VideoPolicy = (SyncPolicy)Convert.ToInt32(sgElement.Attribute("VideoPolicy").Value.ToString());
                        sg.SyncFolderPolicy = (SyncPolicy)Convert.ToInt32(sgElement.Attribute("SyncFolderPolicy").Value.ToString());

                        // SaveGroupConfig stores .Ticks, whose top two bits are clear. FromBinary
                        // therefore reads back the same tick count with DateTimeKind.Unspecified,
                        // whatever Kind the saved value had.
                        sg.ContactSyncTime = DateTime.FromBinary(Convert.ToInt64(sgElement.Attribute("ContactSyncTime").Value.ToString()));
                        sg.CalendarSyncTime = DateTime.FromBinary(Convert.ToInt64(sgElement.Attribute("CalendarSyncTime").Value.ToString()));
                        sg.MyFavoriteSyncTime = DateTime.FromBinary(Convert.ToInt64(sgElement.Attribute("MyFavoriteSyncTime").Value.ToString()));
                        sg.MusicSyncTime = DateTime.FromBinary(Convert.ToInt64(sgElement.Attribute("MusicSyncTime").Value.ToString()));
                        sg.PhotoSyncTime = DateTime.FromBinary(Convert.ToInt64(sgElement.Attribute("PhotoSyncTime").Value.ToString()));
                        sg.VideoSyncTime = DateTime.FromBinary(Convert.ToInt64(sgElement.Attribute("VideoSyncTime").Value.ToString()));
                        sg.SyncFolderSyncTime = DateTime.FromBinary(Convert.ToInt64(sgElement.Attribute("SyncFolderSyncTime").Value.ToString()));
                        // Convert.ToBoolean accepts the "True" and "False" text that bool.ToString
                        // writes, ignoring case.
                        sg.NotifyOnDelete = Convert.ToBoolean(sgElement.Attribute("NotifyOnDelete").Value);
                        sg.UsePassWord = Convert.ToBoolean(sgElement.Attribute("UsePassWord").Value);
                        sg.PassWord = sgElement.Attribute("PassWord").Value;
                        // SaveGroupConfig encrypts the password for the current user. A plain password
                        // from a config file saved before does not decrypt and is kept as it is.
                        try
                        {
                            sg.PassWord = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(sg.PassWord), null, DataProtectionScope.CurrentUser));
                        }
                        catch (Exception e) when (e is FormatException || e is CryptographicException)
                        {
                        }
                        sg.IsPersonInfoBind = Convert.ToBoolean(sgElement.Attribute("IsPersonInfoBind").Value);

                        // Config entries only update devices already loaded from the group file.
                        // Entries with unknown GUIDs are skipped, and group devices with no entry
                        // keep their default times.
                        foreach (XElement element in sgElement.Elements("SyncDevice"))
                        {
                            Guid guid = Guid.Parse(element.Attribute("DeviceGUID").Value);
                            SyncDevice device = sg.GetDeviceByGuid(guid);
                            if (device != null)
                            {
                                device.ContactSyncTime = DateTime.FromBinary(Convert.ToInt64(element.Attribute("ContactSyncTime").Value.ToString()));
                                device.CalendarSyncTime = DateTime.FromBinary(Convert.ToInt64(element.Attribute("CalendarSyncTime").Value.ToString()));
                                device.MyFavoriteSyncTime = DateTime.FromBinary(Convert.ToInt64(element.Attribute("MyFavoriteSyncTime").Value.ToString()));
                                device.MusicSyncTime = DateTime.FromBinary(Convert.ToInt64(element.Attribute("MusicSyncTime").Value.ToString()));
                                device.PhotoSyncTime = DateTime.FromBinary(Convert.ToInt64(element.Attribute("PhotoSyncTime").Value.ToString()));
                                device.VideoSyncTime = DateTime.FromBinary(Convert.ToInt64(element.Attribute("VideoSyncTime").Value.ToString()));
                                device.SyncFolderSyncTime = DateTime.FromBinary(Convert.ToInt64(element.Attribute("SyncFolderSyncTime").Value.ToString()));
                                device.LastSyncTime = DateTime.FromBinary(Convert.ToInt64(element.Attribute("LastSyncTime").Value.ToString()));
                            }
                        }
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// 判定是否已经在本地存有组列表
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool IsGroupXMLExist(string path)
        {
            // Only checks that <path>\<GroupName>.xml exists, not whether it holds a group file or
            // a config file.
            string fileName = Path.Combine(path, GroupName + ".xml");
            if (File.Exists(fileName))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 保存组列表 和 配置文件
        /// </summary>
        /// <param name="savePath"></param>
        /// <param name="configDirPath"></param>
        public void SaveGroupToXML(string savePath, string configDirPath)
        {
            // Writes nothing for a group without devices. SaveGroup runs first, then
            // SaveGroupConfig; each writes <GroupName>.xml into its own directory argument,
            // replacing any file already there.
            if (GetDeviceCount() > 0)
            {
                SaveGroup(savePath);
                SaveGroupConfig(configDirPath);
            }
        }
        /// <summary>
        /// 保存配置文件
        /// </summary>
        /// <param name="path"></param>
        public void SaveGroupConfig(string path)
        {
            if (GetDeviceCount() > 0)
            {
                // The whole document is built in memory and saved once at the end, so a failure
                // before Save leaves the previous file as it was. Exceptions are swallowed, so
                // callers are not told when saving failed.
                lock (LockSaveObj)
                {
                    try
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        XmlNode rootNode = xmlDoc.CreateElement("SyncGroup");
                        xmlDoc.AppendChild(rootNode);

                        //设备策略
                        AppendAttribute(xmlDoc, rootNode, "ContactPolicy", Convert.ToInt32(ContactPolicy).ToString());
                        // Each policy is stored as its enum integer, which LoadGroupConfFile casts
                        // back; reordering the SyncPolicy members changes what saved numbers mean.
                        AppendAttribute(xmlDoc, rootNode, "CalendarPolicy", Convert.ToInt32(CalendarPolicy).ToString());
                        AppendAttribute(xmlDoc, rootNode, "MyFavoritePolicy", Convert.ToInt32(MyFavoritePolicy).ToString());
                        AppendAttribute(xmlDoc, rootNode, "MusicPolicy", Convert.ToInt32(MusicPolicy).ToString());
                        AppendAttribute(xmlDoc, rootNode, "PhotoPolicy", Convert.ToInt32(PhotoPolicy).ToString());
                        AppendAttribute(xmlDoc, rootNode, "VideoPolicy", Convert.ToInt32(VideoPolicy).ToString());
                        AppendAttribute(xmlDoc, rootNode, "SyncFolderPolicy", Convert.ToInt32(SyncFolderPolicy).ToString());

                        //上次同步时间，存的是ticks
                        AppendAttribute(xmlDoc, rootNode, "ContactSyncTime", ContactSyncTime.Ticks.ToString());
                        AppendAttribute(xmlDoc, rootNode, "CalendarSyncTime", CalendarSyncTime.Ticks.ToString());
                        AppendAttribute(xmlDoc, rootNode, "MyFavoriteSyncTime", MyFavoriteSyncTime.Ticks.ToString());
                        AppendAttribute(xmlDoc, rootNode, "MusicSyncTime", MusicSyncTime.Ticks.ToString());
                        AppendAttribute(xmlDoc, rootNode, "PhotoSyncTime", PhotoSyncTime.Ticks.ToString());
                        AppendAttribute(xmlDoc, rootNode, "VideoSyncTime", VideoSyncTime.Ticks.ToString());
                        AppendAttribute(xmlDoc, rootNode, "SyncFolderSyncTime", SyncFolderSyncTime.Ticks.ToString());

                        AppendAttribute(xmlDoc, rootNode, "NotifyOnDelete", NotifyOnDelete.ToString());

                        AppendAttribute(xmlDoc, rootNode, "UsePassWord", UsePassWord.ToString());
                        // A null or empty password is stored as an empty attribute. Otherwise its
                        // UTF-8 bytes are protected for the current Windows user and
                        // Base64-encoded, so decryption in LoadGroupConfFile needs the same user
                        // account.
                        if (string.IsNullOrEmpty(PassWord))
                        {
                            AppendAttribute(xmlDoc, rootNode, "PassWord", string.Empty);
                        }
                        else
                        {
                            AppendAttribute(xmlDoc, rootNode, "PassWord", Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(PassWord), null, DataProtectionScope.CurrentUser)));

                        }

                        AppendAttribute(xmlDoc, rootNode, "IsPersonInfoBind", IsPersonInfoBind.ToString());

                        // Device elements here hold only the GUID and the sync times;
                        // LoadGroupConfFile matches them by GUID to devices created from the
                        // SaveGroup file.
                        foreach (SyncDevice device in GetDevices())
                        {
                            XmlNode deviceNode = xmlDoc.CreateElement("SyncDevice");

                            AppendAttribute(xmlDoc, deviceNode, "DeviceGUID", device.DeviceGUID.ToString());

                            //设备的最后连接时间，ticks
                            AppendAttribute(xmlDoc, deviceNode, "LastSyncTime", device.LastSyncTime.Ticks.ToString());

                            //设备的上次同步时间
                            AppendAttribute(xmlDoc, deviceNode, "ContactSyncTime", device.ContactSyncTime.Ticks.ToString());
                            AppendAttribute(xmlDoc, deviceNode, "CalendarSyncTime", device.CalendarSyncTime.Ticks.ToString());
                            AppendAttribute(xmlDoc, deviceNode, "MyFavoriteSyncTime", device.MyFavoriteSyncTime.Ticks.ToString());
                            AppendAttribute(xmlDoc, deviceNode, "MusicSyncTime", device.MusicSyncTime.Ticks.ToString());
                            AppendAttribute(xmlDoc, deviceNode, "PhotoSyncTime", device.PhotoSyncTime.Ticks.ToString());
                            AppendAttribute(xmlDoc, deviceNode, "VideoSyncTime", device.VideoSyncTime.Ticks.ToString());
                            AppendAttribute(xmlDoc, deviceNode, "SyncFolderSyncTime", device.SyncFolderSyncTime.Ticks.ToString());

                            rootNode.AppendChild(deviceNode);
                        }
                        // The file name comes from GroupName, the same rule CreateGroupFromXML
                        // uses to find the config file.
                        xmlDoc.Save(Path.Combine(path, GroupName + ".xml"));
                    }
                    catch
                    {

                    }
                }
            }
        }



        /// <summary>
        /// 保存设备列表 和 组的 shortID
        /// </summary>
        /// <param name="path"></param>
        public void SaveGroup(string path)
        {
            if (GetDeviceCount() > 0)
            {
                // Uses the same lock as SaveGroupConfig, so the two saves of one group never run
                // at the same time.
                lock (LockSaveObj)
                {
                    try
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        XmlNode rootNode = xmlDoc.CreateElement("SyncGroup");
                        xmlDoc.AppendChild(rootNode);

                        // These attribute names must match the ones CreateGroupFromXML reads; if
                        // one is renamed on only one side, the load stops at that attribute.
                        AppendAttribute(xmlDoc, rootNode, "GroupName", GroupName);
                        AppendAttribute(xmlDoc, rootNode, "shortID", shortID.ToString());

                        AppendAttribute(xmlDoc, rootNode, "MusicPath", MusicPath);
                        AppendAttribute(xmlDoc, rootNode, "PhotoPath", PhotoPath);
                        AppendAttribute(xmlDoc, rootNode, "VideoPath", VideoPath);
                        AppendAttribute(xmlDoc, rootNode, "SyncFolderPath", SyncFolderPath);

                        
                        foreach (SyncDevice device in GetDevices())
                        {
                            XmlNode deviceNode = xmlDoc.CreateElement("SyncDevice");

                            AppendAttribute(xmlDoc, deviceNode, "DeviceGUID", device.DeviceGUID.ToString());
                            // The platform is written as an integer so CreateGroupFromXML can cast
                            // it back to PlatformType.
                            AppendAttribute(xmlDoc, deviceNode, "PlatformTy", Convert.ToInt32(device.PlatformTy).ToString());
                            AppendAttribute(xmlDoc, deviceNode, "MachineName", device.MachineName);
                            AppendAttribute(xmlDoc, deviceNode, "ComputerName", device.ComputerName);

                            
                            rootNode.AppendChild(deviceNode);
                        }
                        xmlDoc.Save(Path.Combine(path, GroupName + ".xml"));
                    }
                    catch
                    {

                    }
                }
            }
        }

        private void AppendAttribute(XmlDocument xml, XmlNode node, string attributeName, string value)
        {
            // The attribute is created by the node's own document, which XmlNode requires before
            // it can be appended. Only element nodes are passed here, so node.Attributes is never
            // null.
            XmlAttribute attr = xml.CreateAttribute(attributeName);
            attr.Value = value;
            node.Attributes.Append(attr);
        }


    }
}
