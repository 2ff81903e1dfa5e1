/*
 * Process-wide event hub between WCF session objects and servers. WCFService instances raise init,
 * add and remove notifications through the lazily created singleton, and every subscribed
 * WCFSimpleRpcServer receives all of them, so each handler filters on the serverId argument.
 * Raising with no subscribers does nothing.
 */
using System;

namespace ERPC.Extras.WCF.WCFServer
{
   class WCFCreateOrRemoveService 
    {
        private WCFCreateOrRemoveService() { }
        static WCFCreateOrRemoveService _createOrRemoveService;
        public static WCFCreateOrRemoveService Instance
        {
            get
            {
                if (_createOrRemoveService == null)
                {
                    _createOrRemoveService = new WCFCreateOrRemoveService();
                }
                return _createOrRemoveService;
            }
        }

        public event Action<string, WCFConnectInfo, IERpcServer> AddServer;
        public event Action<string, WCFConnectInfo, IERpcServer> InitServer;
        /// <summary>
        /// RemoveServer carries the connection Id rather than the connect info, since that is the
        /// key servers index by.
        /// </summary>
        public event Action<string, string> RemoveServer;

        public void OnInitServer(string serverId, WCFConnectInfo connectInfo, IERpcServer eRpcServer)
        {
            InitServer?.Invoke(serverId, connectInfo, eRpcServer);
        }

        public void OnAddServer(string serverId, WCFConnectInfo connectInfo, IERpcServer eRpcServer)
        {
            AddServer?.Invoke(serverId, connectInfo, eRpcServer);
        }
        public void OnRemoveServer(string serverId, string connid)
        {
            RemoveServer?.Invoke(serverId, connid);
        }
    }
}
