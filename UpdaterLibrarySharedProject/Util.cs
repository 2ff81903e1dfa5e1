/*
 * Hashes a file's contents with MD5 and returns the digest as lowercase hex, which UpdateHelper
 * compares with the md5 attributes in the update list.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace UpdaterLibrarySharedProject
{
    class Util
    {
        public static string GetMD5HashFromFile(string fileName)
        {
            try
            {
                using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    MD5 md5 = new MD5CryptoServiceProvider();
                    byte[] retVal = md5.ComputeHash(file);
                    file.Close();

                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < retVal.Length; i++)
                    {
                        // "x2" gives two lowercase hex digits per byte, so the 16-byte digest
                        // becomes a 32-character string.
                        sb.Append(retVal[i].ToString("x2"));
                    }
                    return sb.ToString();
                }
            }
            catch (Exception ex)
            {
                // Any open or read failure, including a missing file, is rethrown as a plain
                // Exception that carries only the original message.
                throw new Exception("GetMD5HashFromFile() fail, error:" + ex.Message);
            }
        }
    }
}
