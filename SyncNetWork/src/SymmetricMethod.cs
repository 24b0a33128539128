/*
 * Encrypts and decrypts strings to and from Base64, and whole files, with Rijndael and the key and
 * IV fixed in this class. Only a peer with the same key and IV can read the result. Each call
 * builds its own algorithm and transform and disposes them.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SyncNetWork
{
    /// <summary>
    /// AES with one fixed key shared by the server and the client. A string of up to 15 bytes
    /// encrypts to one 16-byte block, which is exactly 24 Base64 characters, the field size of
    /// the S31 and S32 packets.
    /// </summary>
    public class SymmetricMethod
    {
        /// <summary>
        /// 32 ASCII bytes make a 256-bit key, and the 16-byte IV matches the 128-bit block size.
        /// </summary>
        static readonly byte[] Key = Encoding.ASCII.GetBytes("S7nc#Gr0up&Pa1r!Fo1der$Out1ook%K");
        static readonly byte[] IV = Encoding.ASCII.GetBytes("Sync!Init*Vector");

        static SymmetricAlgorithm CreateAlgorithm()
        {
            SymmetricAlgorithm aes = Rijndael.Create();
            aes.Key = Key;
            aes.IV = IV;
            return aes;
        }

        public string Encrypto(string source)
        {
            using (SymmetricAlgorithm aes = CreateAlgorithm())
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                // Null encrypts like an empty string. With the default padding, an empty string
                // still gives one 16-byte block (24 characters), and a 16-byte string gives 32
                // bytes (44 characters).
                byte[] plain = Encoding.UTF8.GetBytes(source ?? string.Empty);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public string Decrypto(string source)
        {
            using (SymmetricAlgorithm aes = CreateAlgorithm())
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                // Input that is not Base64 throws FormatException here.
                byte[] cipher = Convert.FromBase64String(source);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        public static void EncryptData(string sourceFile, string targetFile)
        {
            using (SymmetricAlgorithm aes = CreateAlgorithm())
                Transform(sourceFile, targetFile, aes.CreateEncryptor());
        }

        public static void DecryptData(string sourceFile, string targetFile)
        {
            using (SymmetricAlgorithm aes = CreateAlgorithm())
                Transform(sourceFile, targetFile, aes.CreateDecryptor());
        }

        static void Transform(string sourceFile, string targetFile, ICryptoTransform transform)
        {
            // The usings close in reverse order, so the CryptoStream writes its final padded block
            // into the target before the target closes.
            using (transform)
            using (FileStream source = File.OpenRead(sourceFile))
            using (FileStream target = File.Create(targetFile))
            using (CryptoStream crypto = new CryptoStream(target, transform, CryptoStreamMode.Write))
                source.CopyTo(crypto);
        }
    }
}
