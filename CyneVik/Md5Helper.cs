/*
 * Computes MD5 digests of files, streams and strings and formats them as hex. Files, streams and
 * MD5ToString give lowercase 32-character text; the 16- and 32-character string variants give
 * uppercase.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CyneVik
{
    public class Md5Helper
    {
        /// <summary>
        /// 获取文件的Md5码
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string GetMD5HashFromFile(string fileName)
        {
            try
            {
                // This FileStream constructor requests read-write access, so read-only or in-use
                // files fail here. The catch then retries by reading the whole file into memory;
                // if that also fails, its exception reaches the caller.
                using (var file = new FileStream(fileName, FileMode.Open))
                {
                    using MD5 md5 = new MD5CryptoServiceProvider();
                    byte[] retVal = md5.ComputeHash(file);
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < retVal.Length; i++)
                    {
                        // "x2" gives two lowercase hex digits per byte, so the 16-byte digest
                        // becomes 32 characters.
                        sb.Append(retVal[i].ToString("x2"));
                    }
                    return sb.ToString();
                }
            }
            catch
            {
                using (var file = new MemoryStream(File.ReadAllBytes(fileName)))
                {
                    return Md5Helper.GetMD5HashFromStream(file);
                }
            }
        }

        public static string GetMD5HashFromStream(System.IO.Stream stream)
        {
            using MD5 md5 = new MD5CryptoServiceProvider();
            // Hashes from the stream's current position to its end.
            byte[] retVal = md5.ComputeHash(stream);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < retVal.Length; i++)
            {
                sb.Append(retVal[i].ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 获取MD5Hash
        /// </summary>
        /// <returns></returns>
        public static byte[] MD5(string text)
        {
            // Encoding.Default depends on the runtime and platform, so the bytes and hash can
            // differ from MD5ToString32, which always uses UTF-8.
            var buffer = Encoding.Default.GetBytes(text);
            using var provider = new MD5CryptoServiceProvider();
            return provider.ComputeHash(buffer);
        }

        /// <summary>
        /// 获取字符的MD5字符串
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string MD5ToString(string text)
        {
            return string.Join("", MD5(text).Select(s => s.ToString("x2")));
        }

        public static string MD5ToString16(string s)
        {
            using MD5 md5 = System.Security.Cryptography.MD5.Create();
            var buffer = Encoding.Default.GetBytes(s);
            // Bytes 4 through 11 of the 16-byte digest give the 16-character form. BitConverter
            // emits uppercase pairs joined by dashes, and the dashes are removed.
            byte[] data = md5.ComputeHash(buffer);
            //16位
            return BitConverter.ToString(data, 4, 8).Replace("-", "");
        }

        public static string MD5ToString32(string str)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] result = md5.ComputeHash(Encoding.UTF8.GetBytes(str));
                string strResult = BitConverter.ToString(result);
                return strResult.Replace("-", "").ToUpper();
            }
        }
    }
}
