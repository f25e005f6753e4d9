using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Octopus.Common
{
    /// <summary>
    /// A value kept only in encrypted form (AES with a key held in the code), so that the stored string
    /// is not the plain value. An empty encrypted string stands for default(T).
    /// </summary>
    public class EncryptedData<T>
    {
        private static readonly byte[] _key = Encoding.ASCII.GetBytes("IapExtension#EncryptedData#Key32");

        private static readonly byte[] _iv = Encoding.ASCII.GetBytes("Octopus.Common.I");

        public EncryptedData()
        {
        }

        public EncryptedData(T value)
        {
            Value = value;
        }

        /// <param name="value">The value as a string: already encrypted unless <paramref name="encrypt"/>.</param>
        public EncryptedData(string value, bool encrypt)
        {
            EncryptedValue = encrypt ? Encrypt(value) : value;
        }

        public string EncryptedValue { get; set; }

        public T Value
        {
            get
            {
                if (string.IsNullOrEmpty(EncryptedValue)) return default(T);

                string plain = Decrypt(EncryptedValue);

                return (T)Convert.ChangeType(plain, typeof(T), CultureInfo.InvariantCulture);
            }

            set
            {
                object boxed = value;

                EncryptedValue = Encrypt(boxed is DateTime date ? date.ToString("o", CultureInfo.InvariantCulture) : Convert.ToString(boxed, CultureInfo.InvariantCulture));
            }
        }

        private static string Encrypt(string plain)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = _key;
                return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(plain ?? string.Empty), _iv));
            }
        }

        private static string Decrypt(string encrypted)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = _key;
                return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(encrypted), _iv));
            }
        }
    }
}
