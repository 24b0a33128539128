/*
 * Packs a ready flag and seven per-category sync flags into eight bytes, one byte per flag. The
 * byte-array constructor and ToByteArray share one fixed order. The flags can be copied from a
 * RecieveSyncRequestEventArgs together with a separately supplied ready state, and C41PreloadCoder
 * reuses the same layout.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyncNetWork
{
    public class C31PreloadCoder
    {
        /// <summary>
        /// Byte 0. The category flags that follow occupy bytes 1 to 7 in declaration order.
        /// </summary>
        public bool IsReady { get; private set; }
        public bool IsContactSync { get; set; }
        public bool IsCalendarSync { get; set; }
        public bool IsMyFavoriteSync { get; set; }
        public bool IsMusicSync { get; set; }
        public bool IsPhotoSync { get; set; }
        public bool IsVideoSync { get; set; }
        public bool IsSyncFolderSync { get; set; }

        /// <summary>
        /// Expects at least eight bytes, and any nonzero byte reads as true.
        /// </summary>
        public C31PreloadCoder(byte[] btArray)
        {
            IsReady = BitConverter.ToBoolean(btArray, 0);
            IsContactSync = BitConverter.ToBoolean(btArray, 1);
            IsCalendarSync = BitConverter.ToBoolean(btArray, 2);
            IsMyFavoriteSync = BitConverter.ToBoolean(btArray, 3);
            IsMusicSync = BitConverter.ToBoolean(btArray, 4);
            IsPhotoSync = BitConverter.ToBoolean(btArray, 5);
            IsVideoSync = BitConverter.ToBoolean(btArray, 6);
            IsSyncFolderSync = BitConverter.ToBoolean(btArray, 7);
        }

        /// <summary>
        /// IsReady comes from the argument, not from e.isReady, so the event's own ready value is
        /// ignored.
        /// </summary>
        public C31PreloadCoder(bool isReady,RecieveSyncRequestEventArgs e)
        {
            IsReady = isReady;
            IsContactSync = e.IsContactSync;
            IsCalendarSync = e.IsCalendarSync;
            IsMyFavoriteSync = e.IsMyFavoriteSync;
            IsMusicSync = e.IsMusicSync;
            IsPhotoSync = e.IsPhotoSync;
            IsVideoSync = e.IsVideoSync;
            IsSyncFolderSync = e.IsSyncFolderSync;
        }

        public byte[] ToByteArray()
        {
            // sizeof(bool) is 1, so this is an 8-byte buffer, and each GetBytes(bool) call yields
            // one byte, 1 or 0.
            byte[] btArray = new byte[sizeof(bool) * 8];
            BitConverter.GetBytes(IsReady).CopyTo(btArray, 0);
            BitConverter.GetBytes(IsContactSync).CopyTo(btArray, 1);
            BitConverter.GetBytes(IsCalendarSync).CopyTo(btArray, 2);
            BitConverter.GetBytes(IsMyFavoriteSync).CopyTo(btArray, 3);
            BitConverter.GetBytes(IsMusicSync).CopyTo(btArray, 4);
            BitConverter.GetBytes(IsPhotoSync).CopyTo(btArray, 5);
            BitConverter.GetBytes(IsVideoSync).CopyTo(btArray, 6);
            BitConverter.GetBytes(IsSyncFolderSync).CopyTo(btArray, 7);
            return btArray;
        }
    }
}
