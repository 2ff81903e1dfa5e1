using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UpdaterLibrarySharedProject
{
    public class ZipUtil
    {
        private static bool IsInsideDir(string baseDir, string fullPath)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(fullPath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        public static void CompressFile(string iFile, string oFile)
        {
            if (!System.IO.File.Exists(iFile))
                throw new FileNotFoundException("文件未找到!");
            byte[] bytes = null;
            FileStream inFile = null;
            FileStream outFile = null;
            GZipStream outUnZipStream = null;
            try
            {
                inFile = new FileStream(iFile, System.IO.FileMode.Open,System.IO.FileAccess.Read, System.IO.FileShare.Read);
                bytes = new byte[inFile.Length];
                if (inFile.Read(bytes, 0, bytes.Length) != bytes.Length)
                {
                    throw new ApplicationException("压缩文件异常!");
                }
                outFile = new FileStream(oFile, FileMode.Create, FileAccess.Write);
                outUnZipStream = new GZipStream(outFile, CompressionMode.Compress, true);
                outUnZipStream.Write(bytes, 0, bytes.Length);
            }
            catch (ApplicationException)
            {
            }
            finally
            {
                if (inFile != null)
                    inFile.Close();
                if (outUnZipStream != null)
                    outUnZipStream.Close();
                if (outFile != null)
                    outFile.Close();
            }
        }

        public static void DecompressFile(string iFile, string oFile)
        {
            try
            {
                if (!System.IO.File.Exists(iFile))
                    throw new FileNotFoundException("文件为找到!");

                using (FileStream fileStream = new FileStream(iFile, FileMode.Open, FileAccess.Read))
                using (FileStream outFile = new FileStream(oFile, FileMode.Create, FileAccess.ReadWrite))
                {
                    int size = 8192;
                    byte[] bytes = new byte[size];
                    using (GZipStream inUnZipStream = new GZipStream(fileStream, CompressionMode.Decompress))
                    {
                        int count = 0;
                        while ((count = inUnZipStream.Read(bytes, 0, size)) > 0)
                        {
                            outFile.Write(bytes, 0, count);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
        public static void CompressDir(string dir, string path)
        {
            string tempFile = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path)+ ".tempzip"); 
            using (FileStream fileStream = System.IO.File.Open(tempFile, FileMode.Create))
            {
                MyByteBuffer buffer = new MyByteBuffer(fileStream);
                var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    buffer.Write(new byte[] { 1, 1 });
                    string path1 = file.Replace(dir, "");
                    if (path1.StartsWith("\\") || path1.StartsWith("/"))
                    {
                        path1 = path1.Remove(0, 1);
                    }
                    buffer.WriteGB2312String(path1);
                    buffer.Write(new byte[] { 2, 2 });
                    using (var fs = System.IO.File.Open(file, FileMode.Open, FileAccess.Read))
                    {
                        buffer.Write(Convert.ToUInt32(fs.Length));
                        buffer.Write(fs);
                    }
                }
            }
            CompressFile(tempFile, path);
            File.Delete(tempFile);
        }
        public static void DecompressDir(string path, string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            string tempPath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + ".tempdzip");
            DecompressFile(path, tempPath);
            uint maxWriteByteLength = 1024 * 1024;
            using (FileStream fileStream = System.IO.File.Open(tempPath, FileMode.Open, FileAccess.ReadWrite))
            {
                MyByteBuffer buffer = new MyByteBuffer(fileStream);
                while (buffer.HasRemaining)
                {
                    buffer.ReadBytes(2);
                    uint pathLength = buffer.ReadUInt32();
                    string path1 = buffer.ReadGB2312String(pathLength);
                    buffer.ReadBytes(2);
                    uint fileContextLength = buffer.ReadUInt32();
                    string outfile = Path.Combine(dir, path1);
                    if (!IsInsideDir(dir, outfile))
                    {
                        throw new InvalidDataException("压缩包路径异常: " + path1);
                    }
                    var tempDir=Path.GetDirectoryName(outfile);
                    if (!Directory.Exists(tempDir))
                    {
                        Directory.CreateDirectory(tempDir);
                    }
                    using (FileStream fileStream1 = System.IO.File.Open(outfile, FileMode.Create))
                    {
                        while (fileContextLength > 0)
                        {
                            if (fileContextLength> maxWriteByteLength)
                            {
                                var bytes= buffer.ReadBytes(maxWriteByteLength);
                                fileStream1.Write(bytes, 0, bytes.Length);
                                fileContextLength = fileContextLength - maxWriteByteLength;
                            }
                            else
                            {
                                var bytes = buffer.ReadBytes(fileContextLength);
                                fileStream1.Write(bytes, 0, bytes.Length);
                                fileContextLength = 0;
                            }
                        }
                    }
                }
            }
            File.Delete(tempPath);
        }
    }
}
