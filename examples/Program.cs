/*
 * Runs one of five demo commands, chosen by the first argument and the exact argument count; any
 * other input prints usage and exits with 2. "server" hosts a WCF RPC server that provides
 * FunctionService, and "client" connects to one and calls it. "update" prints version information
 * and calls StartUpdate only if InitUpdate succeeds. "oem" runs ReplaceExeProgram and lists the
 * target folder's file names, and "ip" prints the queried address with its IsInnerIp result; a
 * failed connection or a missing updater exits with 1.
 */
using System;
using System.IO;
using CyneVik;
using CyneVik.Oem;
using System.Threading;
using ERPC;
using ERPC.Extras.WCF;
using ERPC.Extras.WCF.Data;
using UpdaterLibrary;
using UpdaterLibrarySharedProject;
using ZYAPPShareLibrary;

namespace Example;

/// <summary>
/// 示例：扮演调用方
/// </summary>
public static class Program
{
    private class FunctionService : IZyAppFunctionServiceApi
    {
        /// <summary>
        /// For example, command "ping" with data "x" returns "PING(x) at " followed by the machine
        /// name.
        /// </summary>
        public string SendCommand(string command, string data) => $"{command.ToUpperInvariant()}({data}) at {Environment.MachineName}";
    }

    public static int Main(string[] args)
    {
        switch (args.Length > 0 ? args[0] : "")
        {
            case "server" when args.Length == 2:
                var server = new WCFSimpleRpcServer(new WCFConnectConfig { Url = args[1], Id = "example" });
                // The service is added to the server object carried by the event arguments, not to
                // the listener itself.
                server.ConnectInitialize += (s, e) => e.ERpcServer.AddProvideApi<IZyAppFunctionServiceApi>(new FunctionService());
                server.Open += (s, e) => Console.WriteLine("open " + e.Id);
                server.Close += (s, e) => Console.WriteLine("close " + e.Id);
                server.Start();
                Console.WriteLine("listening " + args[1] + ", Enter stops");
                // ReadLine returns null when standard input is closed, so the server keeps running
                // instead of stopping at once.
                if (Console.ReadLine() == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
                server.Stop();
                return 0;
            case "client" when args.Length == 4:
                var client = new WCFSimpleRpcClient(new WCFConnectClientConfig { Url = args[1], Id = Guid.NewGuid().ToString("N") });
                var connected = new ManualResetEventSlim();
                client.ConnectSuccess += (s, e) => connected.Set();
                client.Start();
                // Waits at most 30 seconds for ConnectSuccess before giving up with exit code 1.
                if (!connected.Wait(30000))
                {
                    Console.Error.WriteLine("no connection to " + args[1]);
                    return 1;
                }
                // The proxy turns SendCommand into one request and prints the text it returns.
                Console.WriteLine(client.GetERpcServer().UseApi<IZyAppFunctionServiceApi>().SendCommand(args[2], args[3]));
                client.Stop();
                return 0;
            case "update" when args.Length == 3:
                var updater = new UpdaterService(args[1], args[2]);
                var latest = updater.GetLatestVersionInfo();
                Console.WriteLine(latest == null ? "no version" : $"latest {latest.Version} ({latest.Time}): {latest.Context}");
                Console.Write(new UpdateHelper(args[1], args[2]).GetHistoryContxt());
                Console.WriteLine("needs update: " + updater.IsUpdate());
                var ready = updater.InitUpdate();
                Console.WriteLine("updater ready: " + ready);
                // Without a ready updater, StartUpdate is never called.
                if (!ready)
                {
                    Console.Error.WriteLine("no updater at " + args[1] + ", nothing started");
                    return 1;
                }
                updater.StartUpdate(isSkipProcess: false);
                return 0;
            case "oem" when args.Length == 4:
                ReplaceProgramExeHelper.ReplaceExeProgram(args[1], args[2], args[3]);
                // A missing folder lists nothing instead of throwing.
                foreach (var file in Directory.Exists(args[3]) ? Directory.GetFiles(args[3]) : new string[0])
                {
                    Console.WriteLine(Path.GetFileName(file));
                }
                return 0;
            case "ip":
                var ip = IpUtil.QueryInternetIpV2();
                // IsInnerIp is consulted only for a non-empty address, so an empty lookup prints
                // false.
                Console.WriteLine($"{ip} inner: {!string.IsNullOrEmpty(ip) && IpUtil.IsInnerIp(ip)}");
                return 0;
            default:
                Console.Error.WriteLine("usage: Example.exe server URL | client URL COMMAND DATA | update URL DIR | oem OEMID APPNAME DIR | ip");
                return 2;
        }
    }
}
