/*
 * Event data describing a machine's readiness, whether a password is used, the password and one
 * SyncPolicy for each of seven sync categories, all tied to a request guid. S32PreloadCoder builds
 * its payload from these values.
 */
using System;
using SyncModel;

namespace SyncNetWork
{
    public class MachineStateEventArgs : BasicEventArgs
    {
        public bool IsReady { get; private set; }
        public bool IsUsedPW { get; private set; }
        public string Password { get; private set; }
        public SyncModel.SyncPolicy ContactSyncPolicy { get; set; }
        public SyncModel.SyncPolicy CalendarSyncPolicy { get; set; }
        public SyncModel.SyncPolicy MyFavoritePolicy { get; set; }
        public SyncModel.SyncPolicy MusicSyncPolicy { get; set; }
        public SyncModel.SyncPolicy PhotoSyncPolicy { get; set; }
        public SyncModel.SyncPolicy VideoSyncPolicy { get; set; }
        public SyncModel.SyncPolicy SyncFolderSyncPolicy { get; set; }

        /// <summary>
        /// Fills every field. The password is kept as given, and S32PreloadCoder later passes it to
        /// SymmetricMethod.Encrypto.
        /// </summary>
        public MachineStateEventArgs(Guid guid, bool isReady, bool isUsedPW, string passWord, SyncModel.SyncPolicy contactSyncPolicy, SyncModel.SyncPolicy calendarSyncPolicy, SyncModel.SyncPolicy myFavoritePolicy, SyncModel.SyncPolicy musicSyncPolicy, SyncModel.SyncPolicy photoSyncPolicy, SyncModel.SyncPolicy videoSyncPolicy, SyncModel.SyncPolicy syncFolderSyncPolicy) : base(guid)
        {
            this.IsUsedPW = isUsedPW;
            this.IsReady = isReady;
            this.Password = passWord;
            this.ContactSyncPolicy = contactSyncPolicy;
            this.CalendarSyncPolicy = calendarSyncPolicy;
            this.MyFavoritePolicy = myFavoritePolicy;
            this.MusicSyncPolicy = musicSyncPolicy;
            this.PhotoSyncPolicy = photoSyncPolicy;
            this.VideoSyncPolicy = videoSyncPolicy;
            this.SyncFolderSyncPolicy = syncFolderSyncPolicy;
        }

        /// <summary>
        /// Sets only readiness. Password stays null, IsUsedPW is false and each policy holds the
        /// enum's zero value, so S32PreloadCoder would hand a null password to Encrypto.
        /// </summary>
        public MachineStateEventArgs(Guid guid, bool isReady):base(guid)
        {
            this.IsReady = isReady;
        }
    }
}
