/*
 * Builds and manages one device's set of sync data sources for a group. CreateDataSource checks
 * each configured folder path and builds a DataSource for each path that passes. When the group
 * binds personal info, it also adds the Favorites folder and, if Outlook can be reached, contact
 * and calendar sources. Progress during setup goes out through the CreateReported event. After
 * setup, the object listens to the group's PropertyChanged and copies updated sync times into the
 * matching source's data, while IsWatcherBusy, SaveMetaData, ClearDataSource and Dispose act on
 * whichever sources exist.
 */
using System;
using SyncModel;
using System.Threading;

namespace SyncMetaData
{
    public class SyMetaData
    {
        /// <summary>
        /// Each source field stays null when its path fails validation in CreateDataSource, so
        /// every method below checks for null before using it.
        /// </summary>
        public DataSource MusicDataSource;
        public DataSource PhotoDataSource;
        public DataSource VideoDataSource;
        public DataSource SyncFolderDataSource;
        public OutlookData.ContactSource ContactDataSource;
        public OutlookData.CalendarSource CalendarDataSource;
        public DataSource MyFavoriteDataSource;
        /// <summary>
        /// Starts true and is set false only when the Outlook probe in CreateDataSource throws;
        /// nothing here sets it back to true.
        /// </summary>
        public bool hasOutlook=true;
        /// <summary>
        /// Divisor for the progress step: 4 folder sources, raised to 7 when personal info is bound
        /// (favorites, contact and calendar added). Once raised, it stays 7 for this instance.
        /// </summary>
        private int WatcherCount=4;
        /// <summary>
        /// Stores the group name and device ID that are passed to every source CreateDataSource
        /// builds.
        /// </summary>
        public SyMetaData(string groupName, int localID)
        {
            this._deviceShortID=localID;
            this._groupName=groupName;
        }

        //progress is between 0 to 100
        private EventHandler<System.ComponentModel.ProgressChangedEventArgs> createReported;
        /// <summary>
        /// Subscribers receive the step percentage and a label naming the source about to be built.
        /// </summary>
        public event EventHandler<System.ComponentModel.ProgressChangedEventArgs> CreateReported
        {
            add
            {
                EventHandler<System.ComponentModel.ProgressChangedEventArgs> checkprogress;
                EventHandler<System.ComponentModel.ProgressChangedEventArgs> assumedvalue;
                checkprogress = this.createReported;

                do
                {
                    assumedvalue = checkprogress;

                    // Lock-free subscribe: the combined delegate is swapped in only if createReported still
                    // holds the value read, otherwise the loop retries with the newer value, so
                    // concurrent adds are not lost.
                    checkprogress = Interlocked.CompareExchange(ref this.createReported, assumedvalue + value, assumedvalue);
                } while (checkprogress != assumedvalue);

                assumedvalue = null;
            }
            remove
            {
                EventHandler<System.ComponentModel.ProgressChangedEventArgs> checkprogress;
                EventHandler<System.ComponentModel.ProgressChangedEventArgs> assumedvalue;
                checkprogress = this.createReported;

                do
                {
                    assumedvalue = checkprogress;

                    // Same compare-and-swap retry as in add, but here the handler is removed from
                    // the combined delegate.
                    checkprogress = Interlocked.CompareExchange(ref this.createReported, assumedvalue - value, assumedvalue);
                } while (checkprogress != assumedvalue);

                assumedvalue = null;
            }
        }

        private string _groupName = null;
        public string GroupName
        {
            get { return _groupName; }
        }
        /// <summary>
        /// Set only in the constructor and passed to each source as its device ID.
        /// </summary>
        public int _deviceShortID { get; private set; }
        /// <summary>
        /// Must run before the other operations, since they act only on sources it built. Calling
        /// it again subscribes the handler a second time and rebuilds any source whose path
        /// validates.
        /// </summary>
        public void CreateDataSource(SyncGroupBase sgb)
        {
            // Subscribed first so later sync-time changes reach the sources; the handler checks
            // for null, so changes for a source not yet built are ignored.
            sgb.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(sgb_PropertyChanged);
            if(sgb.IsPersonInfoBind==true)
            {
                WatcherCount=7;
            }
            // A null result from ValidatePath is the only case that builds the source. Any other
            // result skips it without a progress report and leaves the field as it was.
            if (null != sgb.ValidatePath(sgb.MusicPath))
            {
            }
            else
            {
                // Each report carries the same step, not a running total. Integer division gives
                // 100/4 = 25 normally and 100/7 = 14 when personal info is bound.
                Reported(100/WatcherCount, sgb.MusicPath);
                MusicDataSource = new DataSource(sgb.MusicPath, _groupName, WatcherType.Music, _deviceShortID, sgb.MusicSyncTime,sgb.MusicSyncTimeMax);
            }

            if (null != sgb.ValidatePath(sgb.PhotoPath))
            {
            }
            else
            {
                Reported(100/WatcherCount, sgb.PhotoPath);
                PhotoDataSource = new DataSource(sgb.PhotoPath, _groupName, WatcherType.Picture, _deviceShortID,sgb.PhotoSyncTime,sgb.PhotoSyncTimeMax);
            }

            if (null != sgb.ValidatePath(sgb.VideoPath))
            {
            }
            else
            {
                Reported(100/WatcherCount, sgb.VideoPath);
                VideoDataSource = new DataSource(sgb.VideoPath, _groupName, WatcherType.Video, _deviceShortID, sgb.VideoSyncTime, sgb.VideoSyncTimeMax);
            }
            if (null != sgb.ValidatePath(sgb.SyncFolderPath))
            {
            }
            else
            {
                Reported(100/WatcherCount, sgb.SyncFolderPath);
                SyncFolderDataSource = new DataSource(sgb.SyncFolderPath, _groupName, WatcherType.Document, _deviceShortID, sgb.SyncFolderSyncTime,sgb.SyncFolderSyncTimeMax);
            }
            // Extra sources are built only when personal info is bound. The favorites path comes
            // from the current user's Favorites special folder, not from a group setting.
            if (WatcherCount==7)
            {

                string favoritepath = Environment.GetFolderPath(Environment.SpecialFolder.Favorites);
                if (null != sgb.ValidatePath(favoritepath))
                {
                }
                else
                {
                    Reported(100/WatcherCount, favoritepath);
                    MyFavoriteDataSource = new DataSource(favoritepath, _groupName, WatcherType.MyFavorite, _deviceShortID, sgb.MyFavoriteSyncTime, sgb.MyFavoriteSyncTimeMax);
                }
                // Probes for Outlook by starting the COM application and opening the default
                // contacts folder. Any exception marks Outlook as unavailable, and the probe
                // objects are not kept.
                try
                {
                    Microsoft.Office.Interop.Outlook.Application olapp = new Microsoft.Office.Interop.Outlook.Application();
                    Microsoft.Office.Interop.Outlook.NameSpace olns = olapp.GetNamespace("MAPI");
                    olns.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderContacts);
                }
                catch (System.Exception)
                {
                    this.hasOutlook = false;
                }

                if (this.hasOutlook)
                {
                    // Contact and calendar sources take no path, only the group, the device and
                    // their sync times.
                    Reported(100/WatcherCount, "Outlook - Contact");
                    ContactDataSource = new OutlookData.ContactSource(_groupName, WatcherType.Contact, _deviceShortID, sgb.ContactSyncTime, sgb.ContactSyncTimeMax);
                    Reported(100/WatcherCount, "Outlook - Calendar");
                    CalendarDataSource = new OutlookData.CalendarSource(_groupName, WatcherType.Calendar, _deviceShortID, sgb.CalendarSyncTime, sgb.CalendarSyncTimeMax);
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any of the four folder sources reports a busy watcher.
        /// Favorites, contact and calendar sources are not checked, and with no sources built it
        /// returns false.
        /// </summary>
        public bool IsWatcherBusy()
        {
            if (null != MusicDataSource && MusicDataSource.watcher.IsBusy())
            {
                return true;
            }
            if (null != PhotoDataSource && PhotoDataSource.watcher.IsBusy())
            {
                return true;
            }
            if (null != VideoDataSource && VideoDataSource.watcher.IsBusy())
            {
                return true;
            }
            if (null != SyncFolderDataSource && SyncFolderDataSource.watcher.IsBusy())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Releases the watchers of the four folder sources and of favorites. Sources that were
        /// skipped at setup are null and are passed over.
        /// </summary>
        public void Dispose()
        {
            if (null != MusicDataSource)
            {
                MusicDataSource.watcher.Dispose();
            }
            if (null != PhotoDataSource)
            {
                PhotoDataSource.watcher.Dispose();
            }
            if (null != VideoDataSource)
            {
                VideoDataSource.watcher.Dispose();
            }
            if (null != SyncFolderDataSource)
            {
                SyncFolderDataSource.watcher.Dispose();
            }
            if (null != MyFavoriteDataSource)
            {
                MyFavoriteDataSource.watcher.Dispose();
            }
        }

        /// <summary>
        /// Clears the metadata of the four folder sources only; favorites, contact and calendar
        /// sources are left untouched.
        /// </summary>
        public void ClearDataSource()
        {
            if (null != MusicDataSource)
            {
                MusicDataSource.ClearMetadata();
            }
            if (null != PhotoDataSource)
            {
                PhotoDataSource.ClearMetadata();
            }
            if (null != VideoDataSource)
            {
                VideoDataSource.ClearMetadata();
            }
            if (null != SyncFolderDataSource)
            {
                SyncFolderDataSource.ClearMetadata();
            }
        }
        /// <summary>
        /// Unlike IsWatcherBusy and Dispose, this also skips a source whose watcher is null. Only
        /// the four folder sources are saved.
        /// </summary>
        public void SaveMetaData()
        {
            if (null != MusicDataSource && MusicDataSource.watcher != null)
            {
                MusicDataSource.watcher.Save();
            }
            if (null != PhotoDataSource && PhotoDataSource.watcher != null)
            {
                PhotoDataSource.watcher.Save();
            }
            if (null != VideoDataSource && VideoDataSource.watcher != null)
            {
                VideoDataSource.watcher.Save();
            }
            if (null != SyncFolderDataSource && SyncFolderDataSource.watcher != null)
            {
                SyncFolderDataSource.watcher.Save();
            }
        }
        /// <summary>
        /// Maps a property name from the group to the source it updates, copying both the sync time
        /// and its max from the sender. Names not listed here, and sources not built, are ignored.
        /// </summary>
        private void sgb_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "ContactSyncTime":
                    if (null != ContactDataSource)
                    {
                        ContactDataSource.data.m_lastSyncTime = (sender as SyncGroupBase).ContactSyncTime;
                        ContactDataSource.data.m_lastSyncTimeMax = (sender as SyncGroupBase).ContactSyncTimeMax;
                    }
                    break;
                case "CalendarSyncTime":
                    if (null != CalendarDataSource)
                    {
                        CalendarDataSource.data.m_lastSyncTime = (sender as SyncGroupBase).CalendarSyncTime;
                        CalendarDataSource.data.m_lastSyncTimeMax = (sender as SyncGroupBase).CalendarSyncTimeMax;
                    }
                    break;
                case "MyFavoriteSyncTime":
                    if (null != MyFavoriteDataSource)
                    {
                        MyFavoriteDataSource.data.m_lastSyncTime = (sender as SyncGroupBase).MyFavoriteSyncTime;
                        MyFavoriteDataSource.data.m_lastSyncTimeMax = (sender as SyncGroupBase).MyFavoriteSyncTimeMax;
                    }
                    break;
                // The four folder sources also call SaveLastSyncMaxTick right after the update.
                // Contact, calendar and favorites get no such call here.
                case "MusicSyncTime":
                    if (null != MusicDataSource)
                    {
                        MusicDataSource.data.m_lastSyncTime = (sender as SyncGroupBase).MusicSyncTime;
                        MusicDataSource.data.m_lastSyncTimeMax = (sender as SyncGroupBase).MusicSyncTimeMax;
                        MusicDataSource.data.SaveLastSyncMaxTick();
                    }
                    break;
                case "PhotoSyncTime":
                    if (null != PhotoDataSource)
                    {
                        PhotoDataSource.data.m_lastSyncTime = (sender as SyncGroupBase).PhotoSyncTime;
                        PhotoDataSource.data.m_lastSyncTimeMax = (sender as SyncGroupBase).PhotoSyncTimeMax;
                        PhotoDataSource.data.SaveLastSyncMaxTick();
                    }
                    break;
                case "VideoSyncTime":
                    if (null != VideoDataSource)
                    {
                        VideoDataSource.data.m_lastSyncTime = (sender as SyncGroupBase).VideoSyncTime;
                        VideoDataSource.data.m_lastSyncTimeMax = (sender as SyncGroupBase).VideoSyncTimeMax;
                        VideoDataSource.data.SaveLastSyncMaxTick();
                    }
                    break;
                case "SyncFolderSyncTime":
                    if (null != SyncFolderDataSource)
                    {
                        SyncFolderDataSource.data.m_lastSyncTime = (sender as SyncGroupBase).SyncFolderSyncTime;
                        SyncFolderDataSource.data.m_lastSyncTimeMax = (sender as SyncGroupBase).SyncFolderSyncTimeMax;
                        SyncFolderDataSource.data.SaveLastSyncMaxTick();
                    }
                    break;
                default: break;
            }

        }
        /// <summary>
        /// Raises CreateReported with the step percentage and a label, either a path or an Outlook
        /// source name. It does nothing when there are no subscribers.
        /// </summary>
        private void Reported(int percent, string state)
        {
            if (null != createReported)
                createReported(this, new System.ComponentModel.ProgressChangedEventArgs(percent, state));
        }
    }
}
