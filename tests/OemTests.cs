using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using CyneVik;
using CyneVik.Oem;
using Xunit;

namespace Tests;

/// <summary>
/// The stand-in web server as the proxy for the fixed OEM and IP query hosts.
/// </summary>
public class ProxyServer : IDisposable
{
    public string Folder { get; } = UpdateSite.NewDir();
    public string ProxyUrl { get; }
    /// <summary>
    /// Files sit under a folder named after the host, because the stub serves a proxied request
    /// from the folder named after that request's host.
    /// </summary>
    public string OemFolder => Path.Combine(Folder, "downloads.oemvendor.example", "oemapps", "oem1");
    private readonly System.Diagnostics.Process _server;
    private readonly IWebProxy _defaultProxy = WebRequest.DefaultWebProxy;

    public ProxyServer()
    {
        Directory.CreateDirectory(OemFolder);
        File.WriteAllText(Path.Combine(OemFolder, "ZYAppStarterTemplate.exe"), "launcher v2");
        // The .md5 file holds the digest of the served launcher, so a local launcher with the same
        // text counts as current.
        File.WriteAllText(Path.Combine(OemFolder, "ZYAppStarterTemplate.md5"), UpdateSite.Md5Of("launcher v2"));
        File.WriteAllText(Path.Combine(OemFolder, "licence.dat"), "licence oem1");
        var port = RpcFixture.FreePort();
        _server = UpdateSite.StartProcess("StubWebServer.exe", $"{port} \"{Folder}\"");
        // Reading the first line of output waits until the server is listening, before any request
        // is sent.
        Assert.StartsWith("listening", _server.StandardOutput.ReadLine());
        ProxyUrl = $"http://127.0.0.1:{port}/";
        WebRequest.DefaultWebProxy = new WebProxy(ProxyUrl);
    }

    public void Dispose()
    {
        // Puts back the proxy saved at construction, so later code is not routed through a stopped
        // server.
        WebRequest.DefaultWebProxy = _defaultProxy;
        if (!_server.HasExited) _server.Kill();
    }
}

public class OemTests : IClassFixture<ProxyServer>
{
    private readonly ProxyServer _proxy;

    public OemTests(ProxyServer proxy) { _proxy = proxy; }

    [Fact]
    public void ReplaceExeProgramDownloadsTheLauncherAndReplacesItsShortcuts()
    {
        var dir = UpdateSite.NewDir();
        var home = UpdateSite.NewDir();
        var cwd = UpdateSite.NewDir();
        var desktop = Path.Combine(home, "Desktop");
        Directory.CreateDirectory(desktop);
        var program = Path.Combine(dir, "Starter.exe");
        File.WriteAllText(Path.Combine(desktop, "old.lnk"), $"TargetPath={program.ToUpperInvariant()}");
        File.WriteAllText(Path.Combine(desktop, "other.lnk"), "TargetPath=/opt/other/Other.exe");

        // HOME and the working directory are temp folders: the assertions expect the desktop under
        // HOME and the new Starter.lnk in cwd, pointing at the program with its folder as working
        // directory.
        var example = UpdateSite.StartProcess("Example.exe", $"oem oem1 Starter \"{dir}\"", cwd, new Dictionary<string, string> { ["http_proxy"] = _proxy.ProxyUrl, ["HOME"] = home });
        var output = example.StandardOutput.ReadToEnd();
        Assert.True(example.WaitForExit(30000));
        Assert.Contains("licence.dat", output);
        Assert.Equal("launcher v2", File.ReadAllText(program));
        Assert.Equal("licence oem1", File.ReadAllText(Path.Combine(dir, "licence.dat")));
        Assert.False(File.Exists(Path.Combine(desktop, "old.lnk")));
        Assert.True(File.Exists(Path.Combine(desktop, "other.lnk")));
        var shortcut = (IWshRuntimeLibrary.IWshShortcut)new IWshRuntimeLibrary.WshShell().CreateShortcut(Path.Combine(cwd, "Starter.lnk"));
        Assert.Equal(program, shortcut.TargetPath);
        Assert.Equal(dir, shortcut.WorkingDirectory);
    }

    [Fact]
    public void ReplaceExeProgramKeepsAnUpToDateLauncherAndLogsFailures()
    {
        var dir = UpdateSite.NewDir();
        File.WriteAllText(Path.Combine(dir, "Starter.exe"), "launcher v2");
        File.WriteAllText(Path.Combine(dir, "licence.dat"), "local");
        // The local launcher already matches the served digest, so nothing is replaced and
        // licence.dat keeps its local text. With the launcher held open for reading, the call
        // still logs nothing.
        ReplaceProgramExeHelper.ReplaceExeProgram("oem1", "Starter", dir);
        Assert.Equal("local", File.ReadAllText(Path.Combine(dir, "licence.dat")));
        Assert.False(File.Exists(Path.Combine(dir, "OemException.log")));
        using (new FileStream(Path.Combine(dir, "Starter.exe"), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            ReplaceProgramExeHelper.ReplaceExeProgram("oem1", "Starter", dir);
        }
        Assert.False(File.Exists(Path.Combine(dir, "OemException.log")));

        var missing = Path.Combine(dir, "missing");
        // A missing target folder is not created. An unknown OEM id makes the download fail, and
        // the 404 is written to OemException.log in the folder.
        ReplaceProgramExeHelper.ReplaceExeProgram("oem1", "Starter", missing);
        Assert.False(Directory.Exists(missing));

        ReplaceProgramExeHelper.ReplaceExeProgram("nobody", "Starter", dir);
        Assert.Contains("404", File.ReadAllText(Path.Combine(dir, "OemException.log")));
    }

    [Fact]
    public async Task IpQueryAnswersTheCallersAddress()
    {
        // The stub answers the IP query path with the caller's address as seen on the connection,
        // which over loopback is 127.0.0.1.
        Assert.Equal("127.0.0.1", IpUtil.QueryInternetIpV2());
        Assert.Equal("127.0.0.1", await IpUtil.QueryInternetIpV2Async());
    }

    [Fact]
    public void InnerAddressesAreTold()
    {
        // 172.31 counts as inner but 172.32 does not, and loopback counts too. Ip2Ulong packs the
        // octets high byte first: 1·16777216 + 2·65536 + 3·256 + 4 = 16909060.
        Assert.True(IpUtil.IsInnerIp("10.1.2.3"));
        Assert.True(IpUtil.IsInnerIp("172.31.255.255"));
        Assert.True(IpUtil.IsInnerIp("192.168.0.1"));
        Assert.True(IpUtil.IsInnerIp("127.0.0.1"));
        Assert.False(IpUtil.IsInnerIp("172.32.0.1"));
        Assert.False(IpUtil.IsInnerIp("8.8.8.8"));
        Assert.Equal(16909060UL, IpUtil.Ip2Ulong("1.2.3.4"));
        Assert.All(IpUtil.GetIpV4(), ip => Assert.True(ip.ValidateIPAddress()));
    }
}
