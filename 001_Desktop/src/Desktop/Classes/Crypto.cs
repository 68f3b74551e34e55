using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Desktop.Classes
{
    /// <summary>
    /// The encryption of settings.dat, AdminSettings.dat and stored secrets: AES-256 in CBC mode
    /// with a random IV, followed by an HMAC-SHA256 of IV and ciphertext, so a file that was not
    /// written by this class fails to decrypt. Every installation shares the key, because admin
    /// settings written on one machine are read on another.
    /// </summary>
    public static class Crypto
    {
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("rfclient.settings");
        private static byte[] cipherKey;
        private static byte[] macKey;

        private static void MakeKeys()
        {
            if (cipherKey != null)
                return;
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes("Syrevex counters settings", Salt, 10000))
            {
                macKey = kdf.GetBytes(32);
                cipherKey = kdf.GetBytes(32);
            }
        }

        private static byte[] Protect(byte[] plain)
        {
            MakeKeys();
            using (Aes aes = Aes.Create())
            using (HMACSHA256 mac = new HMACSHA256(macKey))
            {
                aes.Key = cipherKey;
                aes.GenerateIV();
                byte[] body;
                using (ICryptoTransform enc = aes.CreateEncryptor())
                    body = aes.IV.Concat(enc.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                return body.Concat(mac.ComputeHash(body)).ToArray();
            }
        }

        private static byte[] Unprotect(byte[] data)
        {
            MakeKeys();
            if (data.Length < 16 + 16 + 32)
                throw new CryptographicException("The data is too short to be encrypted settings.");
            using (Aes aes = Aes.Create())
            using (HMACSHA256 mac = new HMACSHA256(macKey))
            {
                byte[] body = data.Take(data.Length - 32).ToArray();
                if (!mac.ComputeHash(body).SequenceEqual(data.Skip(data.Length - 32)))
                    throw new CryptographicException("The data was not encrypted with this key.");
                aes.Key = cipherKey;
                aes.IV = body.Take(16).ToArray();
                using (ICryptoTransform dec = aes.CreateDecryptor())
                    return dec.TransformFinalBlock(body, 16, body.Length - 16);
            }
        }

        public static void EncryptFile(string src, string dst)
        {
            File.WriteAllBytes(dst, Protect(File.ReadAllBytes(src)));
        }

        public static void EncryptFile(Stream src, string dst)
        {
            using (MemoryStream mem = new MemoryStream())
            {
                src.CopyTo(mem);
                File.WriteAllBytes(dst, Protect(mem.ToArray()));
            }
        }

        public static void DecryptFile(string src, string dst)
        {
            File.WriteAllBytes(dst, Unprotect(File.ReadAllBytes(src)));
        }

        /// <summary>
        /// Base64 text of the encrypted UTF-8 string; null and empty strings are kept as they are.
        /// </summary>
        public static string Encrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            return Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(text)));
        }
    }
}
