/*
 * Runs the update library against a local update site. UpdateSite is shared by every test of
 * UpdaterTests as a class fixture: it starts a stub web server over a temp folder and lays out the
 * App tree with history files and the updater. The UpdaterTests constructor republishes 2.0 and a
 * 3.0-pre preview before each test, so a test that publishes another version resets version.xml
 * for the next one. The tests query versions and history, compare local folders with the server
 * list, download the updater and changed files, round-trip ZipUtil packs, and run Example.exe end
 * to end as a child process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UpdaterLibrary;
using UpdaterLibrarySharedProject;
using Xunit;

namespace Tests;

/// <summary>
/// An update site as a publisher lays it out, served by the stand-in web server.
/// </summary>
public class UpdateSite : IDisposable
{
    public string Folder { get; } = NewDir();
    public string Url { get; }
    public string Root => Path.Combine(Folder, "App");
    private readonly Process _server;

    public static string NewDir()
    {
        // A GUID in N format (32 hex digits, no dashes) makes each name unique, so tests never
        // share a local, work or pack folder.
        var dir = Path.Combine(Path.GetTempPath(), "upd" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Md5(string file) => Md5Of(File.ReadAllBytes(file));

    /// <summary>
    /// Lowercase hex via x2 turns the 16-byte hash into 32 characters, the form used in file lists
    /// and resource names.
    /// </summary>
    public static string Md5Of(byte[] bytes) => string.Concat(System.Security.Cryptography.MD5.Create().ComputeHash(bytes).Select(b => b.ToString("x2")));

    /// <summary>
    /// Text is hashed as UTF-8, the default encoding of File.WriteAllText, so Md5Of(text) equals
    /// Md5 of a file written with that text.
    /// </summary>
    public static string Md5Of(string text) => Md5Of(System.Text.Encoding.UTF8.GetBytes(text));

    public static Process StartProcess(string exe, string arguments, string workingDirectory = null, Dictionary<string, string> environment = null)
    {
        // Each helper exe runs under mono from the test output folder, with its path quoted for
        // spaces. Stdout is redirected so callers can read the server's handshake or the example's
        // report.
        var info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe)}\" {arguments}")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            WorkingDirectory = workingDirectory ?? AppDomain.CurrentDomain.BaseDirectory
        };
        // Given entries override inherited variables of the same name, and null adds none.
        foreach (var pair in environment ?? new Dictionary<string, string>()) info.EnvironmentVariables[pair.Key] = pair.Value;
        return Process.Start(info);
    }

    public UpdateSite()
    {
        var port = RpcFixture.FreePort();
        _server = StartProcess("StubWebServer.exe", $"{port} \"{Folder}\"");
        // Blocks until the server's first line starts with listening, so no request is sent before
        // it accepts connections.
        Assert.StartsWith("listening", _server.StandardOutput.ReadLine());
        Url = $"http://127.0.0.1:{port}/App";
        Directory.CreateDirectory(Path.Combine(Root, "version"));
        Directory.CreateDirectory(Path.Combine(Root, "resource"));
        Directory.CreateDirectory(Path.Combine(Root, "verup"));
        Directory.CreateDirectory(Path.Combine(Root, "update"));
        // History is read in file order: the tests expect 1.0 then 2.0 from here, and the single
        // preview entry from the pre file.
        File.WriteAllText(Path.Combine(Root, "historyversion.xml"), "<root><version><ver>1.0</ver><time>2026-01-01</time><context>first</context></version><version><ver>2.0</ver><time>2026-06-01</time><context>second</context></version></root>");
        File.WriteAllText(Path.Combine(Root, "prehistoryversion.xml"), "<root><version><ver>3.0-pre</ver><time>2026-12-01</time><context>preview</context></version></root>");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe"), Path.Combine(Root, "update", "Updater.exe"));
        // versions.txt carries the MD5 of the published Updater.exe, and InitUpdate compares it
        // against the local copy.
        File.WriteAllText(Path.Combine(Root, "update", "versions.txt"), Md5(Path.Combine(Root, "update", "Updater.exe")));
    }

    /// <summary>
    /// Publishes a version: its xml, the file list, each file gzipped under resource/{md5}, and the
    /// accelerator pack of {md5}.data files when asked.
    /// </summary>
    public void Publish(string version, Dictionary<string, string> files, bool preview = false, bool accelerator = false)
    {
        // A preview goes to preversion.xml and a stable release to version.xml, each overwriting
        // the last publish of its kind.
        File.WriteAllText(Path.Combine(Root, (preview ? "pre" : "") + "version.xml"), $"<root><ver>{version}</ver><time>2026-12-18</time><context>notes {version}</context></root>");
        var list = string.Concat(files.Select(f => $"<file path=\"{f.Key}\" md5=\"{Md5Of(f.Value)}\" />"));
        File.WriteAllText(Path.Combine(Root, "version", $"u{version}.xml"), $"<root>{list}</root>");
        var packDir = NewDir();
        foreach (var content in files.Values)
        {
            // Raw copies named {md5}.data gather in a fresh folder, so identical contents share
            // one name and one resource entry.
            var raw = Path.Combine(packDir, Md5Of(content) + ".data");
            File.WriteAllText(raw, content);
            ZipUtil.CompressFile(raw, Path.Combine(Root, "resource", Md5Of(content)));
        }
        if (accelerator)
        {
            // A stable pack lands at verup/nopreview.data and a preview pack at
            // verup/preview.data. Without accelerator, an earlier pack stays where it is.
            ZipUtil.CompressDir(packDir, Path.Combine(Root, "verup", (preview ? "" : "no") + "preview.data"));
        }
    }

    public void Dispose()
    {
        // Stops the stub server when the fixture is disposed after the class's tests.
        if (!_server.HasExited) _server.Kill();
    }
}

public class UpdaterTests : IClassFixture<UpdateSite>
{
    private readonly UpdateSite _site;
    /// <summary>
    /// This is the 2.0 content; each test that updates to 2.0 checks the local folder against these
    /// three files.
    /// </summary>
    private static readonly Dictionary<string, string> Files = new() { ["a.txt"] = "alpha 2", ["sub/b.txt"] = "beta 2", ["c.txt"] = "gamma" };

    public UpdaterTests(UpdateSite site)
    {
        _site = site;
        _site.Publish("2.0", Files);
        _site.Publish("3.0-pre", new Dictionary<string, string> { ["a.txt"] = "alpha 3" }, preview: true);
    }

    private static string LocalDir(Dictionary<string, string> files)
    {
        var dir = UpdateSite.NewDir();
        foreach (var file in files)
        {
            // Parent folders are created first so keys like sub/b.txt can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file.Key)));
            File.WriteAllText(Path.Combine(dir, file.Key), file.Value);
        }
        return dir;
    }

    [Fact]
    public void LatestVersionAndHistoryComeFromTheServer()
    {
        var service = new UpdaterService(_site.Url, UpdateSite.NewDir());
        Assert.Equal("2.0", service.GetLatestVersionInfo().Version);
        service.IsPreview = true;
        Assert.Equal("notes 3.0-pre", service.GetLatestVersionInfo().Context);

        // The helper gets the URL with a trailing slash and still reads the same history.
        var helper = new UpdateHelper(_site.Url + "/", UpdateSite.NewDir());
        Assert.Equal(new[] { "1.0", "2.0" }, helper.GetHistoryInfos().Select(h => h.Version));
        Assert.Contains("second", helper.GetHistoryContxt());
        helper.IsPreview = true;
        Assert.Equal("preview", helper.GetHistoryInfos().Single().Context);
    }

    [Fact]
    public void IsUpdateComparesTheLocalFilesWithTheServerList()
    {
        var dir = LocalDir(Files);
        // Updater.exe is not in the 2.0 file list, so its differing content must not count as a
        // needed update.
        File.WriteAllText(Path.Combine(dir, "Updater.exe"), "old updater");
        var service = new UpdaterService(_site.Url, dir);
        Assert.False(service.IsUpdate());
        File.WriteAllText(Path.Combine(dir, "sub/b.txt"), "beta 1");
        Assert.True(service.IsUpdate());
        // An empty folder lacks every listed file, so it needs an update.
        Assert.True(new UpdaterService(_site.Url, UpdateSite.NewDir()).IsUpdate());
    }

    [Fact]
    public void InitUpdateDownloadsTheUpdaterUnlessItsMd5Matches()
    {
        var dir = UpdateSite.NewDir();
        var service = new UpdaterService(_site.Url, dir);
        Assert.True(service.InitUpdate());
        Assert.Equal(File.ReadAllText(Path.Combine(_site.Root, "update", "versions.txt")), UpdateSite.Md5(Path.Combine(dir, "Updater.exe")));

        File.WriteAllText(Path.Combine(dir, "Updater.exe"), "kept");
        // Making versions.txt match the local file checks that a matching updater is left in
        // place.
        File.WriteAllText(Path.Combine(_site.Root, "update", "versions.txt"), UpdateSite.Md5Of("kept"));
        try
        {
            Assert.True(service.InitUpdate());
            Assert.Equal("kept", File.ReadAllText(Path.Combine(dir, "Updater.exe")));
        }
        finally
        {
            // Restores the published hash because later tests share the site.
            File.WriteAllText(Path.Combine(_site.Root, "update", "versions.txt"), UpdateSite.Md5(Path.Combine(_site.Root, "update", "Updater.exe")));
        }
    }

    [Fact]
    public void UpdateDownloadsChangedFilesAndReportsProgress()
    {
        var dir = LocalDir(new Dictionary<string, string> { ["a.txt"] = "alpha 1" });
        var states = new List<string>();
        // The lock guards the list in case states are reported from more than one thread; the last
        // argument matches paths starting with Updater.
        Assert.True(new UpdateHelper(_site.Url, dir).Update("2.0", s => { lock (states) states.Add(s); }, p => p.StartsWith("Updater")));
        Assert.All(Files, f => Assert.Equal(f.Value, File.ReadAllText(Path.Combine(dir, f.Key))));
        Assert.Contains("开始更新文件", states);
        // a.txt differs and the other two files are missing, so three downloads run and the
        // counter reaches 3.
        Assert.Contains(states, s => s.StartsWith("下载中[3/"));
    }

    [Fact]
    public void UpdateTakesFilesFromTheAcceleratorPack()
    {
        _site.Publish("2.1", new Dictionary<string, string> { ["a.txt"] = "alpha 21", ["b.txt"] = "b", ["c.txt"] = "c" }, accelerator: true);
        // With the resource for the new a.txt deleted, the pack is its only source; b and c
        // already match locally.
        File.Delete(Path.Combine(_site.Root, "resource", UpdateSite.Md5Of("alpha 21")));
        var dir = LocalDir(new Dictionary<string, string> { ["a.txt"] = "alpha 1", ["b.txt"] = "b", ["c.txt"] = "c" });
        var states = new List<string>();
        Assert.True(new UpdateHelper(_site.Url, dir).Update("2.1", states.Add, p => false));
        Assert.Equal("alpha 21", File.ReadAllText(Path.Combine(dir, "a.txt")));
        // No download progress means a.txt came from the pack.
        Assert.DoesNotContain(states, s => s.StartsWith("下载中["));

        _site.Publish("2.2", new Dictionary<string, string> { ["a.txt"] = "alpha 22" });
        // The 2.1 pack still sits in verup but lacks alpha 22, and that resource is gone, so the
        // download fails and a state message carries the server's 404.
        File.Delete(Path.Combine(_site.Root, "resource", UpdateSite.Md5Of("alpha 22")));
        states.Clear();
        Assert.False(new UpdateHelper(_site.Url, dir).Update("2.2", states.Add, p => false));
        Assert.Contains(states, s => s.Contains("404"));
    }

    [Fact]
    public void ZipUtilRoundTripsFilesAndFolders()
    {
        var dir = LocalDir(new Dictionary<string, string> { ["x.txt"] = "x", ["deep/er/y.txt"] = "文字 y" });
        var work = UpdateSite.NewDir();
        // Prefilling x.gz with 10000 bytes checks that compressing replaces the target instead of
        // writing over its start; a one-character file compresses to well under 1000 bytes.
        File.WriteAllText(Path.Combine(work, "x.gz"), new string('z', 10000));
        ZipUtil.CompressFile(Path.Combine(dir, "x.txt"), Path.Combine(work, "x.gz"));
        Assert.True(new FileInfo(Path.Combine(work, "x.gz")).Length < 1000);
        ZipUtil.DecompressFile(Path.Combine(work, "x.gz"), Path.Combine(work, "x.txt"));
        Assert.Equal("x", File.ReadAllText(Path.Combine(work, "x.txt")));
        Assert.Throws<FileNotFoundException>(() => ZipUtil.CompressFile(Path.Combine(work, "none"), Path.Combine(work, "none.gz")));

        ZipUtil.CompressDir(dir, Path.Combine(work, "pack.data"));
        Directory.CreateDirectory(Path.Combine(work, "out", "deep", "er"));
        // A longer existing y.txt must be replaced whole, with no tail left behind.
        File.WriteAllText(Path.Combine(work, "out", "deep", "er", "y.txt"), "an older and longer y");
        ZipUtil.DecompressDir(Path.Combine(work, "pack.data"), Path.Combine(work, "out"));
        Assert.Equal("文字 y", File.ReadAllText(Path.Combine(work, "out", "deep", "er", "y.txt")));

        var raw = Path.Combine(work, "evil.raw");
        using (var stream = File.Create(raw))
        {
            // Builds a raw pack by hand whose single entry name points outside the target folder
            // through "..".
            new MyByteBuffer(stream).Write(new byte[] { 1, 1 }).WriteGB2312String("../evil.txt").Write(new byte[] { 2, 2 }).Write(1u).Write(new byte[] { 65 });
        }
        ZipUtil.CompressFile(raw, Path.Combine(work, "evil.data"));
        // Unpacking must reject that path with InvalidDataException and write nothing beside the
        // target folder.
        Assert.Throws<InvalidDataException>(() => ZipUtil.DecompressDir(Path.Combine(work, "evil.data"), Path.Combine(work, "safe")));
        Assert.False(File.Exists(Path.Combine(work, "evil.txt")));
    }

    [Fact]
    public void ServerThatAnswersNothingMeansNoUpdate()
    {
        // A port from FreePort with no server started on it, so every request fails to connect.
        var url = $"http://127.0.0.1:{RpcFixture.FreePort()}/App";
        var service = new UpdaterService(url, UpdateSite.NewDir());
        Assert.Null(service.GetLatestVersionInfo());
        Assert.False(service.IsUpdate());
        Assert.False(service.InitUpdate());
        Assert.Empty(new UpdateHelper(url, UpdateSite.NewDir()).GetHistoryInfos());
    }

    [Fact]
    public void StartUpdateEndsPidProcessesAndRunsTheUpdater()
    {
        var dir = LocalDir(new Dictionary<string, string> { ["a.txt"] = "alpha 1" });
        // A long sleep process plays the running app; Example.exe is expected to end the process
        // whose pid is in temp/app.pid under the test folder.
        var sleeper = Process.Start(new ProcessStartInfo("sleep", "300") { UseShellExecute = false });
        var pidDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");
        Directory.CreateDirectory(pidDir);
        var pidFile = Path.Combine(pidDir, "app.pid");
        File.WriteAllText(pidFile, sleeper.Id.ToString());

        var example = UpdateSite.StartProcess("Example.exe", $"update {_site.Url} \"{dir}\"", dir, new Dictionary<string, string> { ["UPDATER_ROOT_URL"] = _site.Url });
        // Reading all output before WaitForExit keeps the child from blocking on a full stdout
        // pipe.
        var output = example.StandardOutput.ReadToEnd();
        Assert.True(example.WaitForExit(60000));
        Assert.Contains("latest 2.0", output);
        Assert.Contains("second", output);
        Assert.Contains("needs update: True", output);
        Assert.Contains("updater ready: True", output);
        Assert.Contains("updater: done", output);
        // The sleeper must be gone within 5 seconds and its pid file removed.
        Assert.True(sleeper.WaitForExit(5000));
        Assert.False(File.Exists(pidFile));
        Assert.All(Files, f => Assert.Equal(f.Value, File.ReadAllText(Path.Combine(dir, f.Key))));
    }
}
