/*
 * Carries a password check result plus an FTP account and password, each passed through
 * SymmetricMethod and placed into a fixed 24-character ASCII slot. After the sending constructor,
 * FtpAccount and FtpPassWord hold Encrypto output. After the receiving constructor, they hold
 * Decrypto results.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyncNetWork
{
    public class S31PreloadCoder
    {
        public bool PasswordCheckResult { get; private set; }
        public string FtpAccount { get; private set; }
        public string FtpPassWord { get; private set; }

        public S31PreloadCoder(byte[] btArray)
        {
            PasswordCheckResult = BitConverter.ToBoolean(btArray, 0);

            SymmetricMethod symme = new SymmetricMethod();
            // Each slot is read as exactly 24 ASCII characters, at 1..24 and 25..48.
            FtpAccount = symme.Decrypto(Encoding.ASCII.GetString(btArray, 1, 24));
            FtpPassWord = symme.Decrypto(Encoding.ASCII.GetString(btArray, 25, 24));
        }

        public S31PreloadCoder(bool passwordCheckResult, string account, string password)
        {
            PasswordCheckResult = passwordCheckResult;

            SymmetricMethod symme = new SymmetricMethod();
            FtpAccount = symme.Encrypto(account);
            FtpPassWord = symme.Encrypto(password);

        }

        public byte[] ToByteArray()
        {
            // The layout is result at 0, account text at 1..24 and password text at 25..48. Each
            // transformed string must be at most 24 ASCII bytes, or CopyTo throws.
            byte[] btArray = new byte[1+24+24];
            BitConverter.GetBytes(PasswordCheckResult).CopyTo(btArray, 0);
            Encoding.ASCII.GetBytes(FtpAccount).CopyTo(btArray, 1);
            Encoding.ASCII.GetBytes(FtpPassWord).CopyTo(btArray, 25);

            return btArray;
        }


    }
}
