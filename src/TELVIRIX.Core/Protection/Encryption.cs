/*
 * Encrypts and decrypts token strings with AES in CBC mode under one fixed key. Each Encrypt draws
 * a fresh IV and puts it in front of the ciphertext, and Decrypt reads it back from there.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TELVIRIX.Core.Protection
{
    /// <summary>
    /// AES encryption of the tokens exchanged with the plug-ins
    /// </summary>
    public static class Encryption
    {
        /// <summary>
        /// A SHA-256 hash is 32 bytes, so the cipher runs as AES-256.
        /// </summary>
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("TELVIRIX.Core.Protection"));

        public static string Encrypt(string text)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                // The default PKCS7 padding rounds the text up to whole 16-byte blocks. A 5-byte
                // text gives 16 cipher bytes, so 32 bytes with the IV, or 44 Base64 characters.
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        public static string Decrypt(string encryptedText)
        {
            byte[] data = Convert.FromBase64String(encryptedText);
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                // The first 16 bytes are the IV written by Encrypt. Input shorter than that throws
                // here.
                byte[] iv = data[..16];
                return Encoding.UTF8.GetString(aes.DecryptCbc(data[16..], iv));
            }
        }
    }
}
