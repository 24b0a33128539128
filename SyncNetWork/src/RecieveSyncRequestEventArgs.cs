/*
 * Event data for a sync request: a request guid, a ready flag and one flag per sync category.
 * Every property is settable, so handlers can change the category flags before C31PreloadCoder
 * copies them.
 */
using System;

namespace SyncNetWork
{
    public class RecieveSyncRequestEventArgs : EventArgs
    {
        public Guid RequestGuid { get; set; }
        /// <summary>
        /// Read-only alias of RequestGuid.
        /// </summary>
        public Guid guid { get { return RequestGuid; } }
        /// <summary>
        /// C31PreloadCoder does not read this flag, because it takes readiness as a separate
        /// argument.
        /// </summary>
        public bool isReady { get; set; }
        public bool IsContactSync { get; set; }
        public bool IsCalendarSync { get; set; }
        public bool IsMyFavoriteSync { get; set; }
        public bool IsMusicSync { get; set; }
        public bool IsPhotoSync { get; set; }
        public bool IsVideoSync { get; set; }
        public bool IsSyncFolderSync { get; set; }

        public RecieveSyncRequestEventArgs(Guid guid, bool isReady, bool IsContactSync, bool IsCalendarSync, bool IsMyFavoriteSync, bool IsMusicSync, bool IsPhotoSync, bool IsVideoSync, bool IsSyncFolderSync)
        {
            this.RequestGuid = guid;
            this.isReady = isReady;
            this.IsContactSync = IsContactSync;
            this.IsCalendarSync = IsCalendarSync;
            this.IsMyFavoriteSync = IsMyFavoriteSync;
            this.IsMusicSync = IsMusicSync;
            this.IsPhotoSync = IsPhotoSync;
            this.IsVideoSync = IsVideoSync;
            this.IsSyncFolderSync = IsSyncFolderSync;
        }
    }
}
