// Stand-in for the host program's business objects (namespace Asi.iBO): the connection string of
// the host's database (connection string "DataSource.Host.Connection" of web.config) and CCrypto,
// a reversible encryption (AES) whose key is derived from the appSetting "Asi.iBO.CCrypto.Key".
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Asi.iBO.ContactManagement;

namespace Asi.iBO
{
    public class iboAdmin
    {
        public static string ConnectionString => ConfigurationManager.ConnectionStrings["DataSource.Host.Connection"]?.ConnectionString;
    }

    public class CCrypto
    {
        private static byte[] Key()
        {
            var key = ConfigurationManager.AppSettings["Asi.iBO.CCrypto.Key"];
            if (string.IsNullOrEmpty(key)) throw new ConfigurationErrorsException("The appSetting Asi.iBO.CCrypto.Key is not set.");
            using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(key));
        }

        /// <summary>Base64 of the random IV followed by the AES cipher text of the UTF-8 text.</summary>
        public string Encrypt(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            using (var aes = Aes.Create())
            {
                aes.Key = Key();
                using (var output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var bytes = Encoding.UTF8.GetBytes(text);
                        crypto.Write(bytes, 0, bytes.Length);
                    }
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        public string Decrypt(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var data = Convert.FromBase64String(text);
            using (var aes = Aes.Create())
            {
                aes.Key = Key();
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
            }
        }
    }

    /// <summary>An error of a business object.</summary>
    public class CError
    {
        public CError(string message) { Message = message; }
        public string Message { get; }
    }

    /// <summary>The data server a business object works through.</summary>
    public class DataServer
    {
        public DataServer(CContactUser user) { }
    }
}
