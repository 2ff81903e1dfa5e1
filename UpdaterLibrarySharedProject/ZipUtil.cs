/*
 * Gzip helpers plus a simple multi-file container. CompressDir writes every file of a folder tree
 * to a temporary file as entries of marker bytes, relative path, marker bytes, 32-bit length and
 * content, then gzips that file. DecompressDir gunzips into a temporary file and reads the entries
 * back into a target folder, rejecting any entry path that resolves outside that folder. Both
 * temporary files sit beside the archive and are deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UpdaterLibrarySharedProject
{
    public class ZipUtil
    {
        /// <summary>
        /// Same prefix test as UpdateHelper.IsInsideDir, but it takes an already combined path; the
        /// trailing separator stops "dir2" from matching "dir".
        /// </summary>
        private static bool IsInsideDir(string baseDir, string fullPath)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(fullPath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Reads the whole input into one array and writes it gzipped to oFile, which is created or
        /// truncated. A missing input throws FileNotFoundException before anything is opened. A
        /// short read leaves oFile unwritten and returns without an error.
        /// </summary>
        public static void CompressFile(string iFile, string oFile)
        {
            if (!File.Exists(iFile))
                throw new FileNotFoundException("文件未找到!");
            byte[] bytes = null;
            FileStream inFile = null;
            FileStream outFile = null;
            GZipStream outZipStream = null;
            try
            {
                inFile = new FileStream(iFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                bytes = new byte[inFile.Length];
                if (inFile.Read(bytes, 0, bytes.Length) != bytes.Length)
                {
                    throw new ApplicationException("压缩文件异常!");
                }
                outFile = new FileStream(oFile, FileMode.Create, FileAccess.Write);
                // leaveOpen is true so the finally block can close the gzip stream first, which
                // flushes its trailer, and only then close the file.
                outZipStream = new GZipStream(outFile, CompressionMode.Compress, true);
                outZipStream.Write(bytes, 0, bytes.Length);
            }
            catch (ApplicationException)
            {
            }
            finally
            {
                if (inFile != null)
                    inFile.Close();
                if (outZipStream != null)
                    outZipStream.Close();
                if (outFile != null)
                    outFile.Close();
            }
        }

        /// <summary>
        /// Gunzips in 8 KB chunks into oFile, which is created or truncated. A missing input throws
        /// FileNotFoundException, and any other failure propagates to the caller.
        /// </summary>
        public static void DecompressFile(string iFile, string oFile)
        {
            try
            {
                if (!File.Exists(iFile))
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
            // The temp file sits beside the output and keeps its base name: "out\pkg.zip" uses
            // "out\pkg.tempzip".
            string tempFile = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path)+ ".tempzip"); 
            using (FileStream fileStream = File.Open(tempFile, FileMode.Create))
            {
                MyByteBuffer buffer = new MyByteBuffer(fileStream);
                var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    // DecompressDir reads the fields of each entry in this order: bytes 1,1, the
                    // path, bytes 2,2, the length as UInt32, then the file bytes. Convert.ToUInt32
                    // throws OverflowException for files of 4 GiB or more.
                    buffer.Write(new byte[] { 1, 1 });
                    // The dir text is removed wherever it occurs and then one leading separator is
                    // dropped; dir "C:\d" with file "C:\d\sub\a.txt" gives "sub\a.txt".
                    string relativePath = file.Replace(dir, "");
                    if (relativePath.StartsWith("\\") || relativePath.StartsWith("/"))
                    {
                        relativePath = relativePath.Remove(0, 1);
                    }
                    buffer.WriteGB2312String(relativePath);
                    buffer.Write(new byte[] { 2, 2 });
                    using (var fs = File.Open(file, FileMode.Open, FileAccess.Read))
                    {
                        buffer.Write(Convert.ToUInt32(fs.Length));
                        buffer.Write(fs);
                    }
                }
            }
            // Gzipping starts only after the using block has closed the container file.
            CompressFile(tempFile, path);
            File.Delete(tempFile);
        }
        /// <summary>
        /// Creates dir if needed, gunzips the archive to a .tempdzip file beside it, then reads
        /// entries until the stream runs out, creating or overwriting each file. An entry that
        /// resolves outside dir throws InvalidDataException; files written before it remain, and so
        /// does the temp file.
        /// </summary>
        public static void DecompressDir(string path, string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            string tempPath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + ".tempdzip");
            DecompressFile(path, tempPath);
            uint maxWriteByteLength = 1024 * 1024;
            using (FileStream fileStream = File.Open(tempPath, FileMode.Open, FileAccess.ReadWrite))
            {
                MyByteBuffer buffer = new MyByteBuffer(fileStream);
                while (buffer.HasRemaining)
                {
                    // The marker bytes before the path and before the length are read and
                    // discarded without being checked.
                    buffer.ReadBytes(2);
                    uint pathLength = buffer.ReadUInt32();
                    string relativePath = buffer.ReadGB2312String(pathLength);
                    buffer.ReadBytes(2);
                    uint fileContextLength = buffer.ReadUInt32();
                    // A rooted path, or one containing "..", resolves outside dir and is rejected
                    // below.
                    string outfile = Path.Combine(dir, relativePath);
                    if (!IsInsideDir(dir, outfile))
                    {
                        throw new InvalidDataException("压缩包路径异常: " + relativePath);
                    }
                    var outDir = Path.GetDirectoryName(outfile);
                    if (!Directory.Exists(outDir))
                    {
                        Directory.CreateDirectory(outDir);
                    }
                    using (FileStream outStream = File.Open(outfile, FileMode.Create))
                    {
                        // Content is copied in slices of at most 1 MiB, so 2.5 MiB is written as 1
                        // MiB, 1 MiB, then 0.5 MiB; a zero-length entry creates an empty file.
                        while (fileContextLength > 0)
                        {
                            if (fileContextLength> maxWriteByteLength)
                            {
                                var bytes= buffer.ReadBytes(maxWriteByteLength);
                                outStream.Write(bytes, 0, bytes.Length);
                                fileContextLength = fileContextLength - maxWriteByteLength;
                            }
                            else
                            {
                                var bytes = buffer.ReadBytes(fileContextLength);
                                outStream.Write(bytes, 0, bytes.Length);
                                fileContextLength = 0;
                            }
                        }
                    }
                }
            }
            // Reached only after every entry has been read without error.
            File.Delete(tempPath);
        }
    }
}
