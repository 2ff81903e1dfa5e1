/*
 * One pending download: its relative path and expected MD5, which also names the server resource.
 */
namespace UpdaterLibrarySharedProject
{
    class DownloadFileInfo
    {
        public string Path { get; set; }
        public string Md5 { get; set; }
    }
}
