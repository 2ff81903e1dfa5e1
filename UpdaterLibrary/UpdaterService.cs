/*
 * Keeps a robot installation current by asking the update server for the latest version,
 * refreshing the local Updater executable and then handing control to that Updater. UpdaterService
 * wraps an UpdateHelper and copies its own IsPreview into the helper before each server query. A
 * typical flow is IsUpdate, then InitUpdate to make sure Updater.exe matches the server, then
 * StartUpdate. StartUpdate optionally ends processes listed in pid files, launches the Updater
 * elevated and terminates the current process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UpdaterLibrarySharedProject;

namespace UpdaterLibrary
{
    public class UpdaterService
    {
        /// <summary>
        /// Receives the raw rootUrl and rootDir; its IsPreview is not bound to this class's
        /// property, so each method assigns it before calling the helper.
        /// </summary>
        private UpdateHelper updateHelper;
        private static UpdaterService _updaterService;

        /// <summary>
        /// 在线更新的服务器地址
        /// </summary>
        public string RootUrl { get; set; }

        /// <summary>
        /// 要更新的机器人路径
        /// </summary>
        public string RobotDir { get; set; }

        /// <summary>
        /// 是否用测试版本进行更新
        /// </summary>
        public bool IsPreview { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public UpdaterService(string rootUrl, string rootDir)
        {
            this.updateHelper = new UpdateHelper(rootUrl, rootDir);
            // Forces exactly one trailing slash so later concatenations such as
            // "update/versions.txt" form a valid path, e.g. "a/b//" becomes "a/b/".
            this.RootUrl = rootUrl.TrimEnd('/') + "/";
            this.RobotDir = rootDir;
        }

        /// <summary>
        /// 默认静态实例
        /// </summary>
        public static UpdaterService DefaultInstance
        {
            get
            {
                // Created lazily on first access from UpdateConstant.RootUrl and the application
                // base directory, then reused.
                if (_updaterService == null)
                {
                    _updaterService = new UpdaterService(UpdateConstant.RootUrl, AppDomain.CurrentDomain.BaseDirectory);
                }
                // Re-synced on every access so an IsPreview change made after creation reaches the
                // helper.
                _updaterService.updateHelper.IsPreview = _updaterService.IsPreview;
                return _updaterService;
            }
        }

        /// <summary>
        /// 是否可以更新
        /// </summary>
        /// <returns></returns>
        public bool IsUpdate()
        {
            updateHelper.IsPreview = this.IsPreview;
            var latestVersionInfo = GetLatestVersionInfo();
            // When the server gives no version info, this reports that no update is available.
            if (latestVersionInfo == null)
            {
                return false;
            }
            // Passes the server version together with a predicate that selects items whose names
            // begin with "Updater".
            return updateHelper.IsUpdate(latestVersionInfo.Version, item => item.StartsWith("Updater"));
        }

        /// <summary>
        /// 获取服务器版本的版本信息
        /// </summary>
        /// <returns></returns>
        public VersionInfo GetLatestVersionInfo()
        {
            updateHelper.IsPreview = this.IsPreview;
            return updateHelper.GetLatestVersionInfo();
        }

        /// <summary>
        /// 启动Updater进行更新
        /// </summary>
        public void StartUpdate(string filename = "Updater.exe", bool isSkipProcess = true)
        {
            var updaterFileName = filename;
            // Candidates are tried in order: the name as given, then under RobotDir, then under
            // the current directory; if none exists, the last candidate is still used.
            if (!File.Exists(updaterFileName))
            {
                updaterFileName = Path.Combine(this.RobotDir, filename);
            }
            if (!File.Exists(updaterFileName))
            {
                updaterFileName = Path.Combine(Directory.GetCurrentDirectory(), filename);
            }
            //首先杀死存在pid文件但未退出的进程
            if (!isSkipProcess)
            {
                // The process list is captured once, before any pid file is read.
                var processList = Process.GetProcesses();
                var pidFileList = new List<string>();
                var pathList = new List<string>();
                // The empty entry stands for the base directory itself; only top-level *.pid files
                // in the base, data and temp folders are collected.
                pathList.Add("");
                pathList.Add("data");
                pathList.Add("temp");
                foreach (var path in pathList)
                {
                    if (Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path)))
                    {
                        var result = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path), "*.pid", SearchOption.TopDirectoryOnly);
                        if (result != null)
                        {
                            pidFileList.AddRange(result);
                        }
                    }
                }
                foreach (var item in pidFileList)
                {
                    int pid;
                    // A pid file whose content is not an integer is left in place.
                    if (int.TryParse(File.ReadAllText(item), out pid))
                    {
                        var process = processList.FirstOrDefault(w => w.Id == pid);
                        try
                        {
                            if (process != null)
                            {
                                process.Kill();
                            }
                        }
                        catch
                        {
                        }
                        finally
                        {
                            // The pid file is deleted whether the kill succeeded, threw, or found
                            // no matching process.
                            File.Delete(item);
                        }
                    }
                }
            }
            //如果当前用户不是管理员，那么会请求管理员权限
            Process updaterProcess = new Process();
            // With UseShellExecute, the RunAs verb requests administrator rights; "auto" is the
            // only argument passed to the Updater.
            updaterProcess.StartInfo = new ProcessStartInfo
            {
                FileName = updaterFileName,
                Arguments = "auto",
                UseShellExecute = true,
                Verb = "RunAs"
            };
            updaterProcess.Start();
            // The current process exits with code 0 immediately after launch, so StartUpdate never
            // returns to its caller.
            Environment.Exit(0);
        }

        /// <summary>
        /// 初始化更新程序
        /// </summary>
        public bool InitUpdate(string filename = "Updater.exe")
        {
            try
            {
                this.updateHelper.IsPreview = this.IsPreview;
                var customWebClient = new CustomWebClient();
                // The downloaded text is taken as the expected MD5 of the Updater and compared
                // with the local file's hash by exact string equality.
                var updaterMd5 = customWebClient.DownloadString(this.RootUrl + "update/versions.txt");
                if (File.Exists(Path.Combine(RobotDir, filename)))
                {
                    if (Util.GetMD5HashFromFile(Path.Combine(RobotDir, filename)) == updaterMd5)
                    {
                        return true;
                    }
                }
                var downloadClient = new CustomWebClient();
                // Overwrites the file under RobotDir with the given filename; any exception during
                // the check or download makes the method return false.
                downloadClient.DownloadFile(this.RootUrl + "update/Updater.exe", Path.Combine(RobotDir, filename));
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
