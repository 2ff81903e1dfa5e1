/*
 * File utilities: an MD5 digest of a file's contents, a copy that can refuse to overwrite, a probe
 * for whether a file is in use, and a delete with retries.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace CyneVik;

public class FileHelper
{
    public static string GetMd5Hash(string filePath)
    {
        using (var md5 = MD5.Create())
        {
            var bytes = File.ReadAllBytes(filePath);
            var hash = md5.ComputeHash(bytes);
            // BitConverter produces dash-separated uppercase hex pairs. Removing the dashes leaves
            // 32 characters for the 16-byte digest.
            return BitConverter.ToString(hash).Replace("-", string.Empty);
        }
    }


    public static bool CopyFile(string sourceFilePath, string destinationFilePath, bool isCover = false,
        bool isThrowError = true)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(sourceFilePath))
            {
                throw new Exception("原文件地址不能为空");
            }

            if (string.IsNullOrWhiteSpace(destinationFilePath))
            {
                throw new Exception("目标地址不能为空");
            }

            if (!isCover && File.Exists(destinationFilePath))
            {
                return false;
            }

            // FileShare.ReadWrite lets the copy read a source that another process still holds
            // open for writing. FileMode.Create truncates an existing destination.
            using (FileStream sourceStream = new(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (FileStream destinationStream = new(destinationFilePath, FileMode.Create, FileAccess.Write))
                {
                    sourceStream.CopyTo(destinationStream);
                }
            }

            return true;
        }
        catch
        {
            // With isThrowError false, every failure, empty paths included, returns false instead
            // of throwing.
            if (isThrowError)
            {
                throw;
            }
        }

        return false;
    }

    public static bool IsFileInUse(string filePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return false;
            }

            if (!File.Exists(filePath))
            {
                return false;
            }

            // Opening for read fails only when another handle denies read sharing. Only an
            // IOException counts as in use; other exceptions, such as access denied, reach the
            // caller.
            using (FileStream fs = new(filePath, FileMode.Open, FileAccess.Read))
            {
            }

            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    public static bool RemoveFile(string file)
    {
        if (string.IsNullOrWhiteSpace(file))
        {
            return false;
        }

        if (!File.Exists(file))
        {
            return true;
        }

        // There are up to 10 attempts, one second apart. A file that stays locked through all of
        // them yields false after about ten seconds.
        for (int i = 0; i < 10; i++)
        {
            try
            {
                File.Delete(file);
                return true;
            }
            catch
            {
                System.Threading.Thread.Sleep(1000);
            }
        }

        return false;
    }
}
