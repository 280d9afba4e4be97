using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CloudPanel.Base.Security
{
    public static class DataProtection
    {
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("CloudPanel.DataProtection");

        public static string Encrypt(string plainText, string key)
        {
            using (var aes = CreateAes(key))
            using (var ms = new MemoryStream())
            {
                ms.Write(aes.IV, 0, aes.IV.Length);
                using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var bytes = Encoding.UTF8.GetBytes(plainText);
                    cs.Write(bytes, 0, bytes.Length);
                }

                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static string Decrypt(string cipherText, string key)
        {
            var data = Convert.FromBase64String(cipherText);
            using (var aes = CreateAes(key))
            {
                var iv = new byte[16];
                Array.Copy(data, iv, 16);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
                }
            }
        }

        private static Aes CreateAes(string key)
        {
            var aes = Aes.Create();
            using (var derive = new Rfc2898DeriveBytes(key, Salt, 1000))
            {
                aes.Key = derive.GetBytes(32);
            }

            return aes;
        }
    }
}
