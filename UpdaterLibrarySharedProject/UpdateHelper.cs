/*
 * Compares a local install folder with a file list held on the server and brings the folder up to
 * date. The list for a version is XML whose file entries carry a relative path and an MD5. A file
 * counts as changed when it is missing under RobotDir or its hash differs. IsUpdate only reports
 * whether any such file exists. Update first tries to fetch a bundle of files keyed by MD5 and
 * copies matches from it, then downloads the remaining files one by one from resource/<md5> on
 * three worker threads. The history and latest-version lookups read separate XML feeds whose names
 * get a "pre" prefix in preview mode.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace UpdaterLibrarySharedProject
{
    public class UpdateHelper
    {
        private string RootUrl { get; set; }
        private string RobotDir { get; set; }
        public bool IsPreview { get; set; }
        public UpdateHelper(string rootUrl, string robotDir)
        {
            // All trailing slashes are trimmed and exactly one is added, so a root of "x", "x/" or
            // "x//" becomes "x/" and the paths below are appended without a separator.
            RootUrl = rootUrl.TrimEnd('/') + "/";
            RobotDir = robotDir;
        }
        /// <summary>
        /// Resolves the base and the combined path to absolute form, then checks, ignoring case,
        /// that the result starts with the base plus a trailing separator. The added separator
        /// stops a sibling such as "C:\app2" from matching a base of "C:\app", and "..\x" resolves
        /// outside the base and returns false. A null or empty base means the current directory.
        /// </summary>
        private static bool IsInsideDir(string baseDir, string relativePath)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseDir ?? "", relativePath));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// In preview mode feed names become, for example, "prehistoryversion.xml"; otherwise they
        /// are unchanged.
        /// </summary>
        private string GetPreviewPrefix()
        {
            if (!IsPreview)
            {
                return "";
            }
            return "pre";
        }
        /// <summary>
        /// Formats the history feed as display text. Each version element produces a labelled
        /// version line, a labelled time line, the notes and a dashed separator. Any download or
        /// parse failure, or a missing element, returns the exception text instead, so the caller
        /// always receives a string.
        /// </summary>
        public string GetHistoryContxt()
        {
            try
            {
                CustomWebClient client = new CustomWebClient();
                string xml = client.DownloadString(RootUrl + GetPreviewPrefix() + "historyversion.xml");
                var doc = XDocument.Parse(xml);
                StringBuilder sb = new StringBuilder();
                foreach (var x in doc.Root.Elements("version"))
                {
                    sb.AppendLine("版本：" + x.Element("ver").Value);
                    sb.AppendLine("时间：" + x.Element("time").Value);
                    sb.AppendLine(x.Element("context").Value);
                    sb.AppendLine("-------------------------------------");
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }

        /// <summary>
        /// Reads the same feed as GetHistoryContxt but returns objects; on any failure it returns
        /// the list built so far, which may be empty or partial.
        /// </summary>
        public List<HistoryVersionInfo> GetHistoryInfos()
        {
            List<HistoryVersionInfo> historyInfos = new List<HistoryVersionInfo>();
            try
            {
                CustomWebClient client = new CustomWebClient(); 
                string xml = client.DownloadString(RootUrl + GetPreviewPrefix() + "historyversion.xml");
                var doc = XDocument.Parse(xml);
                foreach (var x in doc.Root.Elements("version"))
                {
                    historyInfos.Add(new HistoryVersionInfo() { Context = x.Element("context").Value, Time = x.Element("time").Value, Version = x.Element("ver").Value });
                }
            }
            catch { }
            return historyInfos;
        }
        /// <summary>
        /// Reads ver, time and context from the root element of version.xml. Any network, parse or
        /// missing-element failure returns null, so callers must check for null.
        /// </summary>
        public VersionInfo GetLatestVersionInfo()
        {
            try
            {
                CustomWebClient client = new CustomWebClient();
                string xml = client.DownloadString(RootUrl + GetPreviewPrefix() + "version.xml");
                var doc = XDocument.Parse(xml);
                var x = doc.Root;
                return new VersionInfo() { Version = x.Element("ver").Value, Time = x.Element("time").Value, Context = x.Element("context").Value };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true when at least one entry that has a path and is not excluded by filter is
        /// missing locally or hashes differently. Download and parse errors are not caught here.
        /// </summary>
        public bool IsUpdate(string version, Func<string, bool> filter)
        {
            string updateXML = GetUpdateXmlContxt(version);
            if (string.IsNullOrWhiteSpace(updateXML))
            {
                return false;
            }
            var files = XDocument.Parse(updateXML).Root.Elements("file");
            List<string> changedFiles = new List<string>();
            foreach (var x in files)
            {
                string path = x.Attribute("path")?.Value;
                string md5 = x.Attribute("md5")?.Value;
                // A filter result of true skips the entry; the filter receives the raw path
                // attribute.
                if (string.IsNullOrWhiteSpace(path) || filter(path))
                {
                    continue;
                }
                // If the md5 attribute is absent, null is compared with the computed hash, so that
                // file always counts as changed.
                if (!File.Exists(Path.Combine(RobotDir, path)) ||
                    Util.GetMD5HashFromFile(Path.Combine(RobotDir, path)) != md5)
                {
                    changedFiles.Add(path);
                }
            }
            if (changedFiles.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The per-version list lives at version/u&lt;version&gt;.xml under the root. It ignores
        /// preview mode, and network errors propagate to the caller.
        /// </summary>
        internal string GetUpdateXmlContxt(string version)
        {
            CustomWebClient webClient = new CustomWebClient();
            return webClient.DownloadString(RootUrl + "version/u" + version + ".xml");
        }
        /// <summary>
        /// Returns true when nothing needed downloading or every download succeeded. Returns false
        /// when the list is blank or a file still fails after its retries. Progress text goes to
        /// setStateAction throughout, and the temp folder is deleted in the finally block whatever
        /// the outcome.
        /// </summary>
        public bool Update(string version, Action<string> setStateAction, Func<string, bool> filter)
        {
            // The Guid hash gives a folder name that changes from call to call, so separate runs
            // use separate staging folders.
            string tempDir = Path.Combine(Path.GetTempPath(), "Update" + Guid.NewGuid().GetHashCode());
            Directory.CreateDirectory(tempDir);
            try
            {
                string updateXML = GetUpdateXmlContxt(version);
                if (string.IsNullOrWhiteSpace(updateXML))
                {
                    setStateAction?.Invoke("更新文件获取失败");
                    return false;
                }
                if (!Directory.Exists(RobotDir))
                {
                    Directory.CreateDirectory(RobotDir);
                }
                // The bundle is tried only when the install folder already holds more than two
                // top-level files; GetFiles does not recurse. With 3 files it is tried, with 2 it
                // is not, and every changed file is then downloaded individually.
                bool isFileCheck = Directory.GetFiles(RobotDir).Length > 2;
                setStateAction?.Invoke("加速下载中.");
                string updateDir = Path.Combine(tempDir, "currentUpdate");
                try
                {
                    if (isFileCheck)
                    {
                        setStateAction?.Invoke("加速下载中..");
                        // Up to three attempts to fetch and unpack the bundle: success breaks out
                        // of the loop, and a failure is swallowed and its attempt index reported.
                        // If all attempts fail, updateDir may be missing or incomplete, and the
                        // loop below falls back to per-file downloads.
                        for (int i = 0; i < 3; i++)
                        {
                            try
                            {
                                // The bundle name depends only on preview mode, not on the
                                // version; its entries are looked up below as <md5>.data in
                                // updateDir.
                                string url = RootUrl + "verup/" + (IsPreview ? "preview" : "nopreview") + ".data";
                                CustomWebClient webClient = new CustomWebClient();
                                webClient.DownloadFile(url, Path.Combine(tempDir, "currentUpdate.zip"));
                                Directory.CreateDirectory(updateDir);
                                ZipUtil.DecompressDir(Path.Combine(tempDir, "currentUpdate.zip"), updateDir);
                                break;
                            }
                            catch { }
                            setStateAction?.Invoke("加速下载中.." + i);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An unexpected error is written to updateError.log in the current directory,
                    // followed by a one-second pause; the update then continues without the
                    // bundle.
                    setStateAction?.Invoke("加速下载中异常..");
                    File.WriteAllText("updateError.log", ex.ToString());
                    Thread.Sleep(1000);
                }

                setStateAction?.Invoke("开始更新文件");
                // The entries are put into an array so that Length can give the total shown in the
                // progress text; the counter advances for every entry, including skipped ones.
                var files = XDocument.Parse(updateXML).Root.Elements("file").ToArray();
                List<DownloadFileInfo> downloadFiles = new List<DownloadFileInfo>();
                int currentIndex = 1;
                foreach (var x in files)
                {
                    string path = x.Attribute("path")?.Value;
                    string md5 = x.Attribute("md5")?.Value;
                    setStateAction?.Invoke($"更新{currentIndex}/{files.Length}");
                    currentIndex++;
                    if (string.IsNullOrWhiteSpace(path) || filter(path))
                    {
                        continue;
                    }
                    // Paths may start with a backslash, and the download step combines the trimmed
                    // form. The raw path, the trimmed path and its temp staging location must all
                    // resolve inside their folders, or the entry is skipped without any status
                    // message.
                    string trimmedPath = path.TrimStart('\\');
                    if (!IsInsideDir(RobotDir, path) || !IsInsideDir(RobotDir, trimmedPath) || !IsInsideDir(tempDir, trimmedPath))
                    {
                        continue;
                    }
                    // Same changed-file test as IsUpdate; unchanged files are left as they are.
                    if (!File.Exists(Path.Combine(RobotDir, path)) ||
                        Util.GetMD5HashFromFile(Path.Combine(RobotDir, path)) != md5)
                    {
                        // When the bundle holds <md5>.data for a changed file, that copy
                        // overwrites the target, and parent folders are created first. The
                        // IsInsideDir check keeps an unusual md5 value from pointing outside
                        // updateDir. Files without a bundle copy are queued for download.
                        if (isFileCheck && !string.IsNullOrEmpty(md5) && IsInsideDir(updateDir, md5 + ".data"))
                        {
                            string fileCheckPath = Path.Combine(updateDir, md5 + ".data");
                            if (File.Exists(fileCheckPath))
                            {
                                string targetDir = Path.GetDirectoryName(Path.Combine(RobotDir, path));
                                if (!Directory.Exists(targetDir))
                                {
                                    Directory.CreateDirectory(targetDir);
                                }
                                File.Copy(fileCheckPath, Path.Combine(RobotDir, path), true);
                                continue;
                            }
                        }
                        downloadFiles.Add(new DownloadFileInfo() { Path = path, Md5 = md5 });
                    }
                }
                setStateAction?.Invoke("检测文件完整");

                // Reaching this with an empty list means every changed file came from the bundle
                // or no file had changed.
                if (downloadFiles.Count <= 0)
                {
                    return true;
                }
                setStateAction?.Invoke("下载缺省文件.");

                int downloadIndex = 0;
                {
                    //处理lrc exe文件下载后更新 
                    List<DownloadFileInfo> list = new List<DownloadFileInfo>();
                    // Puts non-.exe files first and .exe files last, keeping the list order within
                    // each group and ignoring case. For example, [a.exe, b.dll, c.TXT] becomes
                    // [b.dll, c.TXT, a.exe], so executables leave the FIFO queue after everything
                    // else.
                    list.AddRange(downloadFiles.Where(w => !w.Path.ToLower().EndsWith(".exe")));
                    list.AddRange(downloadFiles.Where(w => w.Path.ToLower().EndsWith(".exe")));
                    downloadFiles = list;
                    // The three workers share this queue without locks; each successful TryDequeue
                    // hands an entry to exactly one thread.
                    ConcurrentQueue<DownloadFileInfo> queueDownloadFiles = new ConcurrentQueue<DownloadFileInfo>();
                    foreach (var item in downloadFiles)
                    {
                        queueDownloadFiles.Enqueue(item);
                    }
                    WaitTaskThreadHelper tasks = new WaitTaskThreadHelper();
                    // Holds the failure that all workers check. Once it is set, each worker stops
                    // taking new entries, while a file already in progress still finishes.
                    Exception downWebException = null;
                    // Starts three workers, each with its own WebClient and wait handle, because a
                    // WebClient instance runs only one asynchronous download at a time.
                    for (int i = 0; i < 3; i++)
                    {
                        tasks.StartThread("下载文件", () =>
                        {
                            using ManualResetEvent eventWait = new ManualResetEvent(false);
                            using CustomWebClient webClient = new CustomWebClient();
                            Exception downException = null;
                            // The completion handler runs on another thread. It stores the error,
                            // which is null on success, and releases the worker blocked at
                            // WaitOne, which makes the async call behave as a blocking one.
                            webClient.DownloadFileCompleted += new AsyncCompletedEventHandler((object sender, AsyncCompletedEventArgs e) =>
                            {
                                downException = e.Error;
                                eventWait.Set();
                            });
                            while (true)
                            {
                                if (downWebException != null)
                                {
                                    return;
                                }
                                // Another worker can empty the queue between this check and
                                // TryDequeue; a failed dequeue simply goes round the loop again.
                                if (queueDownloadFiles.IsEmpty)
                                {
                                    return;
                                }
                                if (queueDownloadFiles.TryDequeue(out DownloadFileInfo info))
                                {
                                    //下载文件
                                    Interlocked.Increment(ref downloadIndex);
                                    // The status shows the total first and the running count
                                    // second, for example [10/3] for the third of ten files.
                                    setStateAction?.Invoke($"下载中[{downloadFiles.Count}/{downloadIndex}]");
                                    // Up to five attempts per file. Each attempt resets the event
                                    // and fetches resource/<md5> into a mirror of the path under
                                    // the temp folder. On success it deletes any existing target,
                                    // gunzips the download over it and stops retrying.
                                    for (int j = 0; j < 5; j++)
                                    {
                                        eventWait.Reset();
                                        string url = RootUrl + "resource/" + info.Md5;
                                        string outFile = Path.Combine(RobotDir, info.Path.TrimStart('\\'));
                                        string downloadPath = Path.Combine(tempDir, info.Path.TrimStart('\\'));
                                        if (!Directory.Exists(Path.GetDirectoryName(downloadPath)))
                                        {
                                            Directory.CreateDirectory(Path.GetDirectoryName(downloadPath));
                                        }
                                        webClient.DownloadFileAsync(new Uri(url), downloadPath, downloadIndex);
                                        eventWait.WaitOne();
                                        if (downException == null)
                                        {
                                            if (!Directory.Exists(Path.GetDirectoryName(outFile)))
                                            {
                                                Directory.CreateDirectory(Path.GetDirectoryName(outFile));
                                            }
                                            if (File.Exists(outFile))
                                            {
                                                File.Delete(outFile);
                                            }
                                            ZipUtil.DecompressFile(downloadPath, outFile);
                                            downException = null;
                                            break;
                                        }
                                    }
                                    // When all five attempts fail, the last error becomes the
                                    // shared failure, unless another worker has already set one.
                                    if (downWebException == null)
                                    {
                                        if (downException != null)
                                        {
                                            downWebException = downException;
                                        }
                                    }
                                }
                            }
                        });
                    }
                    // Waits for all three workers. If any failure was recorded, it is logged with
                    // a timestamp to updateError.txt in the current directory and the method
                    // returns false; files already written stay in place.
                    tasks.WaitAll();
                    if (downWebException != null)
                    {
                        setStateAction?.Invoke(downWebException.Message);
                        File.WriteAllText("updateError.txt", downWebException.ToString() + "\r\n" + DateTime.Now.ToString());
                        return false;
                    }
                    return true;
                }
            }
            finally
            {
                // Recursive delete of the staging folder, including the bundle and the per-file
                // downloads.
                Directory.Delete(tempDir, true);
            }
        }

    }
}
