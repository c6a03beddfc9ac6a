using System;
using System.Security.Cryptography;
using System.Text;

namespace DalneVia.EaseFilter
{
    /// <summary>
    /// Keeps secrets such as pass phrases encrypted in memory with an AES key made for this process.
    /// </summary>
    public static class EaseFilterUtils
    {
        private static readonly Aes aes = Aes.Create();

        /// <summary>
        /// An empty string is not taken as Base64, so an unset value is never decrypted.
        /// </summary>
        public static bool IsBase64String(string value)
        {
            if (String.IsNullOrEmpty(value) || (value.Length % 4) != 0)
            {
                return false;
            }
            try
            {
                Convert.FromBase64String(value);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Encrypts text to Base64, or with decrypt set turns such Base64 back into the text.
        /// </summary>
        public static string AESEncryptDecryptStr(string value, bool decrypt)
        {
            lock (aes)
            {
                if (decrypt)
                {
                    byte[] data = Convert.FromBase64String(value);
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
                    }
                }
                byte[] text = Encoding.UTF8.GetBytes(value);
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    return Convert.ToBase64String(encryptor.TransformFinalBlock(text, 0, text.Length));
                }
            }
        }
    }
}
