// Part of Resource Kit 2.0 configuration service: the encryption shared with the remote configuration server

using System;
using System.Security.Cryptography;
using System.Text;

namespace K2Service
{
    public static class Crypt
    {
        static readonly byte[] Salt = Encoding.ASCII.GetBytes("K2Service.Crypt");

        // AES, with key and IV derived from Key: the same text and key give the same result
        private static Aes CreateAes(string Key)
        {
            Aes aes = Aes.Create();
            using (Rfc2898DeriveBytes Derived = new Rfc2898DeriveBytes(Key, Salt, 1000))
            {
                aes.Key = Derived.GetBytes(32);
                aes.IV = Derived.GetBytes(16);
            }
            return aes;
        }

        public static string EncryptString(string Text, string Key)
        {
            using (Aes aes = CreateAes(Key))
            {
                byte[] Plain = Encoding.UTF8.GetBytes(Text);
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(Plain, 0, Plain.Length));
            }
        }

        public static string DecryptString(string Text, string Key)
        {
            using (Aes aes = CreateAes(Key))
            {
                byte[] Cipher = Convert.FromBase64String(Text);
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(Cipher, 0, Cipher.Length));
            }
        }
    }
}
