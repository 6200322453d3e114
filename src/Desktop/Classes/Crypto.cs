using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Desktop.Classes
{
    /// <summary>
    /// AES encryption for the settings kept in a .dat file. The key comes from the passphrase
    /// below; an HMAC over the encrypted bytes lets DecryptFile refuse a file it did not write.
    /// </summary>
    public static class Crypto
    {
        private const string Passphrase = "Syrevex counters settings";
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("SyrevexSalt2010");

        /// <summary>
        /// The 64 bytes are split as bytes 0 to 31 for the AES-256 key and bytes 32 to 63 for the
        /// HMAC key, the same way in Encrypt and Decrypt. Changing the passphrase, salt or
        /// iteration count makes every existing file fail its MAC check.
        /// </summary>
        private static byte[] DeriveKey()
        {
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(Passphrase, Salt, 10000))
            {
                return kdf.GetBytes(64);
            }
        }

        /// <summary>
        /// Layout: 32 bytes HMAC-SHA256, 16 bytes IV, then the AES-CBC ciphertext.
        /// </summary>
        private static byte[] Encrypt(byte[] plain)
        {
            byte[] key = DeriveKey();
            using (Aes aes = Aes.Create())
            using (HMACSHA256 hmac = new HMACSHA256(Slice(key, 32, 32)))
            {
                aes.Key = Slice(key, 0, 32);
                aes.GenerateIV();
                byte[] cipher;
                using (ICryptoTransform enc = aes.CreateEncryptor())
                {
                    cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
                }
                byte[] body = new byte[16 + cipher.Length];
                Buffer.BlockCopy(aes.IV, 0, body, 0, 16);
                Buffer.BlockCopy(cipher, 0, body, 16, cipher.Length);
                // The MAC covers the IV as well as the ciphertext, so a changed IV is refused too.
                // Example: 100 plain bytes pad to 112 of ciphertext, giving a 160-byte file.
                byte[] mac = hmac.ComputeHash(body);
                byte[] result = new byte[mac.Length + body.Length];
                Buffer.BlockCopy(mac, 0, result, 0, mac.Length);
                Buffer.BlockCopy(body, 0, result, mac.Length, body.Length);
                return result;
            }
        }

        private static byte[] Decrypt(byte[] data)
        {
            byte[] key = DeriveKey();
            // The minimum is MAC, IV and one 16-byte block. Even empty input pads to one block, so
            // 64 bytes is the smallest file Encrypt writes.
            if (data.Length < 32 + 16 + 16)
                throw new CryptographicException("Data is not encrypted settings.");
            using (Aes aes = Aes.Create())
            using (HMACSHA256 hmac = new HMACSHA256(Slice(key, 32, 32)))
            {
                byte[] body = Slice(data, 32, data.Length - 32);
                byte[] mac = hmac.ComputeHash(body);
                // The MAC is checked before decrypting, so a foreign or altered file gives this
                // exception rather than a padding error or garbage settings.
                for (int i = 0; i < mac.Length; i++)
                {
                    if (mac[i] != data[i])
                        throw new CryptographicException("Data is not encrypted settings.");
                }
                aes.Key = Slice(key, 0, 32);
                aes.IV = Slice(body, 0, 16);
                using (ICryptoTransform dec = aes.CreateDecryptor())
                {
                    return dec.TransformFinalBlock(body, 16, body.Length - 16);
                }
            }
        }

        private static byte[] Slice(byte[] src, int offset, int count)
        {
            byte[] dst = new byte[count];
            Buffer.BlockCopy(src, offset, dst, 0, count);
            return dst;
        }

        public static void EncryptFile(string plainFile, string encryptedFile)
        {
            File.WriteAllBytes(encryptedFile, Encrypt(File.ReadAllBytes(plainFile)));
        }

        public static void DecryptFile(string encryptedFile, string plainFile)
        {
            File.WriteAllBytes(plainFile, Decrypt(File.ReadAllBytes(encryptedFile)));
        }
    }
}
