/*
 * Carries a machine's readiness, a password-use flag, a password run through SymmetricMethod and
 * seven SyncPolicy values in a fixed 33-byte layout. It is built from a MachineStateEventArgs when
 * sending and from received bytes otherwise. As in S31PreloadCoder, Password holds Encrypto output
 * after the sending constructor and Decrypto output after the receiving one.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyncNetWork
{
    public class S32PreloadCoder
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

        public S32PreloadCoder(byte[] btArray)
        {
            IsReady = BitConverter.ToBoolean(btArray, 0);
            IsUsedPW = BitConverter.ToBoolean(btArray, 1);

            SymmetricMethod symme = new SymmetricMethod();
            // The password slot is bytes 2..25. The seven policy bytes follow at 26..32, in the
            // same order ToByteArray writes them.
            Password = symme.Decrypto(Encoding.ASCII.GetString(btArray, 2, 24));
            ContactSyncPolicy = (SyncModel.SyncPolicy)btArray[26];
            CalendarSyncPolicy = (SyncModel.SyncPolicy)btArray[27];
            MyFavoritePolicy = (SyncModel.SyncPolicy)btArray[28];
            MusicSyncPolicy = (SyncModel.SyncPolicy)btArray[29];
            PhotoSyncPolicy = (SyncModel.SyncPolicy)btArray[30];
            VideoSyncPolicy = (SyncModel.SyncPolicy)btArray[31];
            SyncFolderSyncPolicy = (SyncModel.SyncPolicy)btArray[32];
        }

        /// <summary>
        /// Requires e.Password to be set, because the short MachineStateEventArgs constructor
        /// leaves it null.
        /// </summary>
        public S32PreloadCoder(MachineStateEventArgs e)
        {
            IsReady = e.IsReady;
            IsUsedPW = e.IsUsedPW;
            SymmetricMethod symme = new SymmetricMethod();
            Password = symme.Encrypto(e.Password);
            ContactSyncPolicy = e.ContactSyncPolicy;
            CalendarSyncPolicy = e.CalendarSyncPolicy;
            MyFavoritePolicy = e.MyFavoritePolicy;
            MusicSyncPolicy = e.MusicSyncPolicy;
            PhotoSyncPolicy = e.PhotoSyncPolicy;
            VideoSyncPolicy = e.VideoSyncPolicy;
            SyncFolderSyncPolicy = e.SyncFolderSyncPolicy;
        }

        public byte[] ToByteArray()
        {
            // The 33 bytes are two flags at 0 and 1, 24 password bytes at 2..25 and seven policy
            // bytes at 26..32.
            byte[] btArray = new byte[1 + 24 + 1 + 7]; // IsReady 1바이트 + PassWord 암호화 -> 24바이트 + 동기화정책 1바이트 * 7개
            BitConverter.GetBytes(IsReady).CopyTo(btArray, 0);
            BitConverter.GetBytes(IsUsedPW).CopyTo(btArray, 1);
            // Password text longer than 24 ASCII bytes would spill into the policy bytes or
            // overrun the array.
            Encoding.ASCII.GetBytes(Password).CopyTo(btArray, 2);
            // Each SyncPolicy is cast to one byte, so only values 0 to 255 survive the round trip.
            btArray[26] = (byte)ContactSyncPolicy;
            btArray[27] = (byte)CalendarSyncPolicy;
            btArray[28] = (byte)MyFavoritePolicy;
            btArray[29] = (byte)MusicSyncPolicy;
            btArray[30] = (byte)PhotoSyncPolicy;
            btArray[31] = (byte)VideoSyncPolicy;
            btArray[32] = (byte)SyncFolderSyncPolicy;            
            return btArray;
        }
    }
}
