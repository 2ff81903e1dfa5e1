/*
 * One entry of the version history feed: version string, time text and release notes.
 */
using System;

namespace UpdaterLibrarySharedProject
{
    public class HistoryVersionInfo
    {
        public string Version { get; set; }
        public string Time { get; set; }
        public string Context { get; set; }
    }
}
