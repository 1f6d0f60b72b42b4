/*
 * Symmetric AES helpers. Encrypt and Decrypt use identical settings: CBC mode, a fixed 16-byte IV
 * and a key taken from the UTF-8 bytes of a string. Because of this, Decrypt reverses Encrypt when
 * given the same key.
 */
using System.Security.Cryptography;
using System.Text;

namespace Common.Models
{
    public static class EncryptionHandler
    {
        public static byte[] Decrypt(byte[] encrypted_data, string key)
        {
            using (var aes = new AesManaged())
            {
                
                byte[] keyArray = UTF8Encoding.UTF8.GetBytes(key);
                // The UTF-8 byte count must be 16, 24 or 32 for AES; for example, a 16-character
                // ASCII key gives 16 bytes, and other lengths make the Key setter throw.
                aes.Key = keyArray;
                aes.Mode = CipherMode.CBC;
                aes.IV = new byte[16];
                var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                // Processes the whole buffer in one call and removes the default PKCS7 padding.
                return decryptor.TransformFinalBlock(encrypted_data, 0, encrypted_data.Length);

            }
        }

        public static byte[] Encrypt(byte[] data, string key)
        {
            using (var aes = new AesManaged())
            {
                byte[] keyArray = UTF8Encoding.UTF8.GetBytes(key);
                aes.Key = keyArray;
                aes.Mode = CipherMode.CBC;
                aes.IV = new byte[16];
                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                // The output is padded to a multiple of 16 bytes; for example, 20 input bytes
                // encrypt to 32.
                return encryptor.TransformFinalBlock(data, 0, data.Length);
            }

        }
    }
}
