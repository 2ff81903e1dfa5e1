/*
 * Exercises the ERPC library over its WCF transport. RpcFixture starts a shared server and a
 * client with the id main once for the class. The tests send raw requests, typed JSON requests and
 * interface calls in both directions, then check failures, one-way calls, connection tracking and
 * reconnects. The server registers its services for each new connection in ConnectInitialize, and
 * the client registers its own in ConnectPrepare, so each side can call the other. Tests that open
 * their own connections filter the shared events by client id, and the reconnect test runs a
 * separate Example.exe server that it can kill.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ERPC;
using ERPC.Extras.WCF;
using ERPC.Extras.WCF.Data;
using Xunit;
using ZYAPPShareLibrary;
using ZYAPPShareLibrary.Data;

namespace Tests;

/// <summary>
/// Prefixes its answer with the side it was built for, so a test can tell which end served the
/// call.
/// </summary>
public class FunctionService : IZyAppFunctionServiceApi
{
    private readonly string _side;
    public FunctionService(string side) { _side = side; }
    public string SendCommand(string command, string data) => $"{_side}:{command}:{data}";
}

/// <summary>
/// Answers are derived from the inputs, such as the lengths of id and name, so the caller can check
/// that the arguments crossed intact. UpdateAllApp throws so that its message can be checked on the
/// far side, and SetLog keeps what it received in Logs.
/// </summary>
public class AppService : IZYAppServiceApi
{
    public List<LogData> Logs { get; } = new();
    public CreateTabResult CreateTab(AddTabData data) => new() { HandlePtr = data.Id.Length, Width = data.Name.Length, Height = 600 };
    public bool RemoveTab(string id) => id == "tab";
    public void SetLog(LogData logData) => Logs.Add(logData);
    public List<VersionUpdateData> GetVersionUpdateDatas() => new() { new() { Id = "a", Name = "App", CurrentVersion = "1.0" }, new() { Id = "b" } };
    public string UpdateAllApp() => throw new InvalidOperationException("no update server");
    public string UpdateApp(string id) => null;
    public bool IsItUpdating() => true;
    public UpdatingStateData GetUpdatingState() => new() { State = 2 };
    public string SendCommand(string command, string data) => command + data;
}

public class RpcFixture : IDisposable
{
    public string Url { get; }
    public WCFSimpleRpcServer Server { get; }
    public WCFSimpleRpcClient Client { get; }
    public AppService ServerApp { get; } = new();
    public AppService ClientApp { get; } = new();
    public BlockingCollection<string> OneWay { get; } = new();

    /// <summary>
    /// Binding port 0 lets the OS pick a free port, which is read and then released for the caller
    /// to use.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Blocks until ConnectSuccess fires, for up to 30 s. prepare runs whenever ConnectPrepare
    /// fires and gets the client's ERpcServer, where it can register services.
    /// </summary>
    public static WCFSimpleRpcClient Connect(string url, string id, Action<IERpcServer> prepare = null)
    {
        var client = new WCFSimpleRpcClient(new WCFConnectClientConfig { Url = url, Id = id, Extra = "extra-" + id });
        var connected = new ManualResetEventSlim();
        client.ConnectPrepare += (s, e) => prepare?.Invoke(client.GetERpcServer());
        client.ConnectSuccess += (s, e) => connected.Set();
        client.Start();
        Assert.True(connected.Wait(30000), "client did not connect");
        return client;
    }

    public RpcFixture()
    {
        Url = $"net.tcp://127.0.0.1:{FreePort()}/rpc";
        Server = new WCFSimpleRpcServer(new WCFConnectConfig { Url = Url, Id = "server" });
        // Each connection's ERpcServer gets these handlers. echo returns its first data as text,
        // sum deserializes an int array and returns the sum as JSON, boom throws, slow takes 1.5
        // s, and oneway queues its text for the test.
        Server.ConnectInitialize += (s, e) =>
        {
            var rpc = e.ERpcServer;
            rpc.AddExecuteService("echo", r => new RpcResponse { IsSuccess = true }.AddDataByText(0x01, r.Datas[0].GetText(), null));
            rpc.AddExecuteService("sum", r => new RpcResponse { IsSuccess = true }.AddDataByText(0x01, CyneVik.JsonHelper.Serialize(CyneVik.JsonHelper.Deserialize<int[]>(r.Datas[0].GetText()).Sum()), null));
            rpc.AddExecuteService("boom", r => throw new InvalidOperationException("handler failed"));
            rpc.AddExecuteService("slow", r => { Thread.Sleep(1500); return new RpcResponse { IsSuccess = true }; });
            rpc.AddExecuteService("oneway", r => { OneWay.Add(r.Datas[0].GetText()); return new RpcResponse { IsSuccess = true }; });
            rpc.AddProvideApi<IZYAppServiceApi>(ServerApp);
            rpc.AddProvideApi<IZyAppFunctionServiceApi>("fn", new FunctionService("server"));
        };
        Server.Start();
        Client = Connect(Url, "main", rpc =>
        {
            rpc.AddProvideApi<IZYAppServiceApi>(ClientApp);
            rpc.AddProvideApi<IZyAppFunctionServiceApi>(new FunctionService("client"));
        });
    }

    public void Dispose()
    {
        Client.Stop();
        Server.Stop();
    }
}

public class RpcTests : IClassFixture<RpcFixture>
{
    private readonly RpcFixture _fixture;
    /// <summary>
    /// ServerRpc is the server's end of the main connection, looked up by client id.
    /// </summary>
    private IERpcServer ClientRpc => _fixture.Client.GetERpcServer();
    private IERpcServer ServerRpc => _fixture.Server.GetERpcServer("main");

    public RpcTests(RpcFixture fixture) { _fixture = fixture; }

    /// <summary>
    /// Sends the text as one data item of type 0x01, with the flag "fag", from the client's end of
    /// main.
    /// </summary>
    private RpcResponse Call(string resourceId, string text, bool isReturnResult = true, int timeout = 0) =>
        ClientRpc.Request(new RpcRequest { ResourceId = resourceId, IsReturnResult = isReturnResult, Timeout = timeout }.AddDataByText(0x01, text, "fag"));

    [Fact]
    public void ServedFunctionAnswersARequest()
    {
        // Non-ASCII text survives the round trip. A service added to a live connection is
        // reachable at once and unreachable after removal, and a non-ASCII resource id and flag
        // are carried as well.
        var response = Call("echo", "你好 hello");
        Assert.True(response.IsSuccess, response.Message);
        Assert.Equal("你好 hello", response.Results.Single().GetText());

        ServerRpc.AddExecuteService("temporary", r => new RpcResponse { IsSuccess = true });
        Assert.True(Call("temporary", "x").IsSuccess);
        ServerRpc.RemoveExecuteService("temporary");
        Assert.False(Call("temporary", "x").IsSuccess);

        ServerRpc.AddExecuteService("回声", r => new RpcResponse { IsSuccess = true }.AddDataByText(0x01, r.Datas[0].GetText(), r.Datas[0].Fag));
        var wide = ClientRpc.Request(new RpcRequest { ResourceId = "回声", IsReturnResult = true }.AddDataByText(0x01, "文字", "标记"));
        Assert.True(wide.IsSuccess, wide.Message);
        Assert.Equal(("文字", "标记"), (wide.Results.Single().GetText(), wide.Results.Single().Fag));
    }

    /// <summary>
    /// An in-memory connection pair: Send hands the bytes straight to the peer's OnMessage, so two
    /// ERpcServer instances talk with no network.
    /// </summary>
    private class LoopConnection : IRpcConnection
    {
        public LoopConnection Peer { get; set; }
        public string ConnectionId { get; set; }
        public Action<ReceiveBytes> OnMessage { get; set; }
        public Action OnOpen { get; set; }
        public Action OnClose { get; set; }
        public Action<string> OnLog { get; set; }
        public void Send(byte[] bytes) => Peer.OnMessage(new ReceiveBytes { Bytes = bytes, Count = bytes.Length });
    }

    [Fact]
    public void RequestWithNoTimeoutSetWaitsForTheAnswer()
    {
        var caller = new LoopConnection();
        var callee = new LoopConnection { Peer = caller };
        caller.Peer = callee;
        // With the config timeout at 0, the caller must still wait the 200 ms that the callee
        // takes and get its success.
        var rpc = new ERpcServer(caller, new RpcConfig { Id = "caller", Timeout = 0 });
        new ERpcServer(callee, new RpcConfig { Id = "callee" }).AddExecuteService("echo", r => { Thread.Sleep(200); return new RpcResponse { IsSuccess = true }; });
        var response = rpc.Request(new RpcRequest { ResourceId = "echo", IsReturnResult = true });
        Assert.True(response.IsSuccess, response.Message);
    }

    [Fact]
    public void ClientConnectsAgainAfterAFailedAttempt()
    {
        var client = new WCFSimpleRpcClient(new WCFConnectClientConfig { Url = _fixture.Url, Id = "retry" });
        var failed = new ManualResetEventSlim();
        var connected = new ManualResetEventSlim();
        // The first ConnectPrepare throws, which fails that attempt. After a pause Start is called
        // again, and on this second attempt prepare returns normally, so the client must connect.
        client.ConnectPrepare += (s, e) =>
        {
            if (failed.IsSet) return;
            failed.Set();
            throw new InvalidOperationException("prepare failed");
        };
        client.ConnectSuccess += (s, e) => connected.Set();
        client.Start();
        Assert.True(failed.Wait(10000));
        Thread.Sleep(500);
        client.Start();
        try
        {
            Assert.True(connected.Wait(30000));
        }
        finally
        {
            client.Stop();
        }
    }

    [Fact]
    public void TypedRequestCarriesJsonBothWays()
    {
        // The typed form serializes the argument to JSON and deserializes the answer, so [1,2,3]
        // gives 6. An unknown resource throws an Exception that names it.
        Assert.Equal(6, ClientRpc.Request<int>("sum", new[] { 1, 2, 3 }));
        var ex = Assert.Throws<Exception>(() => ClientRpc.Request<int>("missing", null));
        Assert.Contains("missing", ex.Message);
    }

    [Fact]
    public void FunctionServiceApiIsUsedInBothDirections()
    {
        // The server's function API is registered under the name fn and the client's without a
        // name, so each direction reaches the other side's FunctionService. Repeated UseApi calls
        // with the same name return the same proxy object.
        Assert.Equal("server:open:1", ClientRpc.UseApi<IZyAppFunctionServiceApi>("fn").SendCommand("open", "1"));
        Assert.Equal("client:close:2", ServerRpc.UseApi<IZyAppFunctionServiceApi>().SendCommand("close", "2"));
        Assert.Same(ClientRpc.UseApi<IZyAppFunctionServiceApi>("fn"), ClientRpc.UseApi<IZyAppFunctionServiceApi>("fn"));
    }

    [Fact]
    public void AppServiceApiCarriesComplexArgumentsAndResults()
    {
        // Runs each call from the client to the server's app and then from the server to the
        // client's. Traced: tab1 has 4 characters and the two-character name gives Width 2, with
        // Height fixed at 600.
        foreach (var (rpc, app) in new[] { (ClientRpc, _fixture.ServerApp), (ServerRpc, _fixture.ClientApp) })
        {
            var api = rpc.UseApi<IZYAppServiceApi>();
            var tab = api.CreateTab(new AddTabData { Id = "tab1", Name = "名称", WaitDesc = "wait" });
            Assert.Equal((4, 2, 600), (tab.HandlePtr, tab.Width, tab.Height));
            var versions = api.GetVersionUpdateDatas();
            Assert.Equal(new[] { "a", "b" }, versions.Select(v => v.Id));
            Assert.Equal("1.0", versions[0].CurrentVersion);
            Assert.True(api.RemoveTab("tab"));
            Assert.True(api.IsItUpdating());
            Assert.Equal(2, api.GetUpdatingState().State);
            // The DateTime in LogData must arrive unchanged, and the exception thrown by
            // UpdateAllApp comes back as an Exception carrying its message.
            api.SetLog(new LogData { Level = "info", Log = "line", AddTime = new DateTime(2026, 1, 2) });
            Assert.Equal(new DateTime(2026, 1, 2), app.Logs.Last().AddTime);
            var ex = Assert.Throws<Exception>(() => api.UpdateAllApp());
            Assert.Contains("no update server", ex.Message);
        }
    }

    [Fact]
    public void FailedRequestsReportWhy()
    {
        // A failed request returns a response with IsSuccess false, whose message names the
        // unknown resource or quotes the handler's exception.
        var unknown = Call("nothing-here", "x");
        Assert.False(unknown.IsSuccess);
        Assert.Contains("nothing-here", unknown.Message);

        var thrown = Call("boom", "x");
        Assert.False(thrown.IsSuccess);
        Assert.Contains("handler failed", thrown.Message);

        // A 300 ms timeout cuts the 1.5 s handler short with the library's timeout message; the
        // same call with no timeout given waits and succeeds.
        var timedOut = Call("slow", "x", timeout: 300);
        Assert.False(timedOut.IsSuccess);
        Assert.Equal("超时", timedOut.Message);
        Assert.True(Call("slow", "x").IsSuccess);
    }

    [Fact]
    public void OneWayRequestReturnsAtOnceAndStillRuns()
    {
        // When no result is asked for, Request returns success at once with no results, while the
        // handler still runs and its text reaches OneWay. An unknown resource also reports
        // success, since no answer is awaited.
        var response = Call("oneway", "fire", isReturnResult: false);
        Assert.True(response.IsSuccess);
        Assert.Empty(response.Results);
        Assert.True(_fixture.OneWay.TryTake(out var text, 10000));
        Assert.Equal("fire", text);
        Assert.True(Call("nothing-here", "x", isReturnResult: false).IsSuccess);
    }

    [Fact]
    public void ServerTracksConnectionsAndPendingRequestsFailOnClose()
    {
        var opened = new BlockingCollection<string>();
        var closed = new BlockingCollection<string>();
        // The fixture server is shared, so Open and Close are filtered to the id second; Open
        // carries the client's Extra text.
        _fixture.Server.Open += (s, e) => { if (e.Id == "second") opened.Add(e.Extra); };
        _fixture.Server.Close += (s, e) => { if (e.Id == "second") closed.Add(e.Id); };

        var second = RpcFixture.Connect(_fixture.Url, "second");
        Assert.True(opened.TryTake(out var extra, 10000));
        Assert.Equal("extra-second", extra);
        Assert.NotNull(_fixture.Server.GetERpcServer("second"));
        Assert.Contains(_fixture.Server.GetERpcServer("main"), _fixture.Server.GetERpcServers());

        var disconnected = new ManualResetEventSlim();
        second.DisconnectConnect += (s, e) => disconnected.Set();
        var rpc = second.GetERpcServer();
        // A long-running task sends slow with a 20 s timeout. Stopping the client 300 ms later
        // must end the request within a second, with the service-closed message and not a timeout.
        var pending = System.Threading.Tasks.Task.Factory.StartNew(() => rpc.Request(new RpcRequest { ResourceId = "slow", IsReturnResult = true, Timeout = 20000 }), System.Threading.Tasks.TaskCreationOptions.LongRunning);
        Thread.Sleep(300);
        second.Stop();
        Assert.True(disconnected.Wait(5000));
        Assert.True(pending.Wait(1000));
        Assert.False(pending.Result.IsSuccess);
        Assert.Equal("服务关闭", pending.Result.Message);

        // The server notices the close on its own schedule, hence the longer wait before the
        // second connection disappears from GetERpcServer.
        Assert.True(closed.TryTake(out _, 20000));
        Assert.Null(_fixture.Server.GetERpcServer("second"));
    }

    /// <summary>
    /// Starts Example.exe in server mode and returns once its first line shows that it is
    /// listening.
    /// </summary>
    private static System.Diagnostics.Process StartExampleServer(string url)
    {
        var process = UpdateSite.StartProcess("Example.exe", $"server {url}");
        Assert.StartsWith("listening", process.StandardOutput.ReadLine());
        return process;
    }

    [Fact]
    public void ClientKeepsAliveAndReconnectsAfterTheServerRestarts()
    {
        // Waits up to 8 s until the server's end of main has recorded a heartbeat.
        var deadline = DateTime.Now.AddSeconds(8);
        while (((ERpcServer)ServerRpc).HeartbeatDateTime == default && DateTime.Now < deadline) Thread.Sleep(200);
        Assert.NotEqual(default, ((ERpcServer)ServerRpc).HeartbeatDateTime);

        var url = $"net.tcp://127.0.0.1:{RpcFixture.FreePort()}/rpc";
        // The client must notice the killed process within 90 s, reconnect to the one restarted on
        // the same url, and then get its call answered by it.
        var server = StartExampleServer(url);
        var client = RpcFixture.Connect(url, "again");
        var reconnected = new ManualResetEventSlim();
        var disconnected = new ManualResetEventSlim();
        client.ConnectSuccess += (s, e) => reconnected.Set();
        client.DisconnectConnect += (s, e) => disconnected.Set();
        try
        {
            server.Kill();
            Assert.True(disconnected.Wait(90000));
            server = StartExampleServer(url);
            Assert.True(reconnected.Wait(30000));
            Assert.StartsWith("PING(1)", client.GetERpcServer().UseApi<IZyAppFunctionServiceApi>().SendCommand("ping", "1"));
        }
        finally
        {
            client.Stop();
            if (!server.HasExited) server.Kill();
        }
    }
}
