/*
 * Hosts WCFService on the configured URL and keeps a table of connected clients keyed by their
 * connect Id. Start subscribes to WCFCreateOrRemoveService and installs MyServiceBehavior so every
 * session's events carry this server's ServerId; handlers ignore events for other ServerIds.
 * Session init raises ConnectInitialize, registration adds the ERpcServer and raises Open, and
 * removal drops the entry and raises Close.
 */
using ERPC;
using ERPC.ERPC.Data;
using ERPC.Extras.WCF.Data;
using ERPC.Extras.WCF.WCFServer;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace ERPC.Extras.WCF
{
   public class WCFSimpleRpcServer: ISimpleRpcServer
    {

        private readonly WCFConnectConfig _config;

        public string ServerId { get; set; }
        public WCFSimpleRpcServer(WCFConnectConfig config)
        {

            _config = config;
            // ServerId is a fresh GUID in N format plus a dash and config.Id, so two servers with
            // the same config Id still differ; for Id "A" it is 32 hex digits followed by "-A".
            ServerId = Guid.NewGuid().ToString("N")+"-"+ config.Id;
        }

        public void Start()
        {
            // Handlers are attached before the host opens, so no session event can be raised
            // before they are in place.
            WCFCreateOrRemoveService.Instance.AddServer += Instance_AddServer;
            WCFCreateOrRemoveService.Instance.RemoveServer += Instance_RemoveServer;
            WCFCreateOrRemoveService.Instance.InitServer += Instance_InitServer;
            var url = _config.Url;

            host = new ServiceHost(typeof(WCFService), new Uri[]
            {
                new Uri(url)
            });
            // The endpoint binding follows the URL scheme; both bindings are unsecured, allow
            // unlimited message size and cap connections at 50.
            if (url.StartsWith("net.pipe"))
            {
                var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
                {
                    MaxReceivedMessageSize = int.MaxValue,
                    MaxConnections = 50,
                };
                host.AddServiceEndpoint(typeof(IWCFService), binding, url);
            }

            if (url.StartsWith("net.tcp"))
            {
                var binding = new NetTcpBinding(SecurityMode.None)
                {
                    MaxReceivedMessageSize = int.MaxValue,
                    MaxConnections = 50,
                };
                host.AddServiceEndpoint(typeof(IWCFService), binding, url);
            }
            // The behavior must be added before Open, since WCF applies dispatch behaviors when
            // the host opens.
            host.Description.Behaviors.Add(new MyServiceBehavior(ServerId));
            host.Open();
        }

        public void Stop()
        {
            WCFCreateOrRemoveService.Instance.AddServer -= Instance_AddServer;
            WCFCreateOrRemoveService.Instance.RemoveServer -= Instance_RemoveServer;
            WCFCreateOrRemoveService.Instance.InitServer -= Instance_InitServer;
            if (host != null)
            {
                // Handlers are detached first, then the host gets 800 ms to close.
                this.host.Close(TimeSpan.FromMilliseconds(800));
                this.host = null;
            }
        }
        /// <summary>
        /// 初始表中，此时不应该还有实例在对象表中
        /// </summary>
        private void Instance_InitServer(string serverId, WCFConnectInfo connectInfo, IERpcServer eRpcServer)
        {
            if (ServerId != serverId)
            {
                return;
            }
            ConnectInitialize?.Invoke(this, new RpcServerConnectOpenEventArgs
            {
                Id = connectInfo.Id,
                ERpcServer = eRpcServer,
                Extra = connectInfo.Extra
            });
        }

        public event EventHandler<RpcServerConnectOpenEventArgs> Open;

        public event EventHandler<RpcServerConnectOpenEventArgs> ConnectInitialize;
        public event EventHandler<RpcServerConnectCloseEventArgs> Close;

        public IERpcServer GetERpcServer(string connId)
        {
            // Returns null for an unknown connection Id.
            if (_eRpcServers.TryGetValue(connId, out var rpcServer))
            {
                return rpcServer;
            }
            return null;
        }

        public IERpcServer[] GetERpcServers()
        {
            return _eRpcServers.Values.ToArray();
        }

        private void Instance_RemoveServer(string serverId, string connid)
        {
            if (ServerId != serverId)
            {
                return;
            }
            // Close is raised only when an entry was actually removed, so the repeated remove
            // notifications for one session yield one Close.
            if (_eRpcServers.TryRemove(connid, out _))
            {
                Close?.Invoke(this, new RpcServerConnectCloseEventArgs
                {
                    Id = connid
                });
            }

        }

        private void Instance_AddServer(string serverId, WCFConnectInfo connectInfo, IERpcServer eRpcServer)
        {
            if (ServerId != serverId)
            {
                return;
            }
            // If the Id is already present, the existing entry stays, yet Open is still raised
            // with the new ERpcServer.
            _eRpcServers.TryAdd(connectInfo.Id, eRpcServer);
            Open?.Invoke(this, new RpcServerConnectOpenEventArgs
            {
                Id = connectInfo.Id,
                ERpcServer = eRpcServer,
                Extra = connectInfo.Extra
            });
        }
        private ServiceHost host = null;
        private ConcurrentDictionary<string, IERpcServer> _eRpcServers = new ConcurrentDictionary<string, IERpcServer>();
    }
}
