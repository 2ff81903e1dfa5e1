// Stand-in for the updater program (Updater.exe) that UpdaterService.StartUpdate starts with "auto".
// It compiles the shared project in, as the real one does, and applies the latest update into its own
// folder. The update server's url comes from the setting UPDATER_ROOT_URL (an environment variable).
using System;
using UpdaterLibrarySharedProject;

namespace Updater;

public static class Program
{
    public static int Main(string[] args)
    {
        var rootUrl = Environment.GetEnvironmentVariable("UPDATER_ROOT_URL");
        if (args.Length != 1 || args[0] != "auto" || string.IsNullOrEmpty(rootUrl))
        {
            Console.Error.WriteLine("usage: UPDATER_ROOT_URL=URL Updater.exe auto");
            return 2;
        }

        var helper = new UpdateHelper(rootUrl, AppDomain.CurrentDomain.BaseDirectory);
        var latest = helper.GetLatestVersionInfo();
        if (latest == null)
        {
            Console.WriteLine("updater: no version from " + rootUrl);
            return 1;
        }

        Console.WriteLine("updater: version " + latest.Version);
        var updated = helper.Update(latest.Version, state => Console.WriteLine("updater: " + state), path => path.StartsWith("Updater"));
        Console.WriteLine(updated ? "updater: done" : "updater: failed");
        return updated ? 0 : 1;
    }
}
