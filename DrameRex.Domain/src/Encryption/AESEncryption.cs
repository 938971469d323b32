using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DrameRex.Domain.Encryption
{
    /// <summary>
    /// AES-256 (CBC, PKCS7) encryption of short texts, such as the proxy password handed to the
    /// agent installer. The output is base64 of the random IV followed by the cipher text.
    /// </summary>
    public class AESEncryption
    {
        #region Properties

        /// <summary>
        /// The 256-bit key.
        /// </summary>
        public byte[] Key { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Derives the key from a secret both sides know (the account token): its SHA-256 hash.
        /// </summary>
        public static byte[] GetEncryptionKey(string secret)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(secret));
            }
        }

        /// <summary>
        /// Encrypts the text with Key.
        /// </summary>
        public string Encrypt(string plainText)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var bytes = Encoding.UTF8.GetBytes(plainText);
                        crypto.Write(bytes, 0, bytes.Length);
                    }
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        #endregion
    }
}
