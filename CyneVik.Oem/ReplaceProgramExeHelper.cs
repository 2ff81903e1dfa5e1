/*
 * Keeps an OEM launcher executable in a directory current by comparing its MD5 hash with a hash
 * text fetched over HTTP. When the file is missing or the hashes differ, it downloads a new
 * executable and a licence.dat beside it. It then removes desktop shortcuts that point at that
 * executable and creates one new shortcut on the common desktop through the Windows Script Host
 * COM object. Exceptions during the update are caught and their text is written to
 * OemException.log in the target directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CyneVik.Oem
{
    /// <summary>
    ///  OEM 替换应用程序的一些帮助方法。
    /// </summary>
    public class ReplaceProgramExeHelper
    {
        // 需要搜索快捷方式的特殊文件夹
        private static List<Environment.SpecialFolder> specialFolderList = new()
        {
            Environment.SpecialFolder.Desktop,
            Environment.SpecialFolder.CommonDesktopDirectory
        };

        /// <summary>
        /// 替换 exe 程序
        /// </summary>
        /// <param name="oemId">OEM名称</param>
        /// <param name="oemAppName">Oem发布的应用程序文件名称（ZYAppStarterTemplate）</param>
        /// <param name="rootDirPath">启动器应用程序所在的目录（如果为空，则使用 AppDomain.CurrentDomain.BaseDirectory）</param>
        public static void ReplaceExeProgram(string oemId, string oemAppName, string rootDirPath = null)
        {
            // A null root falls back to the application base directory without an existence check,
            // while a supplied path that does not exist ends the call with no download and no log.
            if (rootDirPath == null)
            {
                rootDirPath = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                if (!Directory.Exists(rootDirPath))
                {
                    return;
                }
            }

            try
            {
                // RPT 本地文件地址
                var filePath = Path.Combine(rootDirPath, oemAppName + ".exe");
                // The hash comparison only runs when the executable is already present; otherwise
                // the code goes straight to downloading.
                if (File.Exists(filePath) == true)
                {
                    // 如果 .exe 已经存在，则对比md5校验值
                    var localMd5 = GetMD5HashFromFile(filePath);
                    // 下载 启动器（ZYAppStarterTemplate.exe）的 md5校验值文件
                    var md5Url = $"http://downloads.oemvendor.example/oemapps/{oemId}/ZYAppStarterTemplate.md5";
                    var downLoadMd5 = new MyWebClient(5).DownloadString(md5Url);
                    // The comparison is exact and ordinal against lowercase hex, so any difference
                    // in case or surrounding whitespace counts as a mismatch and leads to a fresh
                    // download.
                    if (localMd5 == downLoadMd5)
                    {
                        return;
                    }
                }

                // 下载启动器（ZYAppStarterTemplate.exe）
                var rptUrl = $"http://downloads.oemvendor.example/oemapps/{oemId}/ZYAppStarterTemplate.exe";
                // The executable is overwritten before the licence is fetched, so if the licence
                // download throws, the new exe stays in place and the shortcuts are not refreshed.
                new MyWebClient(5).DownloadFile(rptUrl, filePath);

                // 下载licence文件（licence.dat）
                var licenceUrl = $"http://downloads.oemvendor.example/oemapps/{oemId}/licence.dat";
                var licenceFileFullPath = Path.Combine(rootDirPath, "licence.dat");
                new MyWebClient(5).DownloadFile(licenceUrl, licenceFileFullPath);

                // 替换之前的所有快捷方式到新的应用程序
                ReplaceProgramShortcuts(filePath);
            }
            catch (Exception ex)
            {
                // Each failure overwrites the log, so it holds only the latest exception text.
                var exFile = Path.Combine(rootDirPath, "OemException.log");
                File.WriteAllText(exFile, ex.ToString());
            }
        }

        /// <summary>
        /// 替换所有的应用程序快捷方式
        /// </summary>
        /// <param name="programPath">应用程序生成的路径</param>
        private static void ReplaceProgramShortcuts(string programPath)
        {
            // Deleting first and then creating leaves a single shortcut named after the exe on the
            // common desktop, even if earlier ones had other names or sat on the user desktop.
            DelProgramShortcutsPath(programPath);
            SetProgramIcoShortcuts(programPath);
        }

        /// <summary>
        /// 为程序创建快捷方式
        /// </summary>
        /// <param name="programPath">应用程序生成的路径</param>
        private static void SetProgramIcoShortcuts(string programPath)
        {
            // 获取公共桌面路径: C:\Users\Public\Desktop
            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

            // 从文件夹获取文件名称
            var fileName = Path.GetFileNameWithoutExtension(programPath);
            // For example, C:\Apps\Foo.exe gives Foo.lnk on the common desktop.
            string shortcutPath = Path.Combine(desktopPath, $"{fileName}.lnk");

            IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();
            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = programPath;
            // This is the exe's folder, which is also where licence.dat was written.
            shortcut.WorkingDirectory = Path.GetDirectoryName(programPath); // 设置应用程序根目录
            shortcut.Save();
        }

        /// <summary>
        /// 删除此 programPath 的所有快捷方式
        /// </summary>
        /// <param name="programPath"></param>
        public static void DelProgramShortcutsPath(string programPath)
        {
            try
            {
                foreach (var folder in specialFolderList)
                {
                    string folderPath = Environment.GetFolderPath(folder);

                    // GetFolderPath can return an empty string when a folder is unavailable, and
                    // such folders are skipped.
                    if (string.IsNullOrWhiteSpace(folderPath) || Directory.Exists(folderPath) == false)
                    {
                        continue;
                    }

                    DirectoryInfo dirInfo = new(folderPath);
                    // Only .lnk files directly in the folder are examined, not those in
                    // subfolders.
                    FileInfo[] shortcutFiles = dirInfo.GetFiles("*.lnk");

                    foreach (var shortcutFile in shortcutFiles)
                    {
                        IWshRuntimeLibrary.WshShell shell = new();
                        IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutFile.FullName);
                        // The match is textual and case-insensitive, so a shortcut that reaches
                        // the same file through a different path form is kept.
                        string targetPath = shortcut.TargetPath;

                        // 如果目标路径与指定程序路径相等
                        if (targetPath.Equals(programPath, StringComparison.OrdinalIgnoreCase))
                        {
                            // A failed delete is ignored so the remaining shortcuts are still
                            // checked, while the outer catch silently ends the whole scan on any
                            // other error.
                            try
                            {
                                // 删除快捷方式
                                File.Delete(shortcutFile.FullName);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 计算文件的 Md5 值
        /// </summary>
        /// <param name="fileName">文件完整路径（绝对路径）</param>
        /// <returns></returns>
        private static string GetMD5HashFromFile(string fileName)
        {
            try
            {
                using FileStream file = new(fileName, FileMode.Open, FileAccess.Read);
                using System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(file);
                file.Close();

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    // Each byte becomes two lowercase hex digits, so the 16-byte MD5 gives a
                    // 32-character string.
                    sb.Append(retVal[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Only the inner message is kept, and ReplaceExeProgram's catch writes it to the
                // log.
                throw new Exception("GetMD5HashFromFile() fail, error:" + ex.Message);
            }
        }
    }
}
