/*
 * Reconnecting client wrapper over WCFClientRpc. Start queues Connect on the thread pool; Connect
 * builds a new ERpcServer, raises ConnectPrepare, then retries the transport every two seconds
 * until it succeeds or Stop clears _isThread. On success it hooks the ERpcServer's OnClose so a
 * failed heartbeat raises DisconnectConnect and, while auto-reconnection is on, queues another
 * Connect.
 */
using ERPC;
using ERPC.Extras.WCF.Data;
using ERPC.Extras.WCF.WCFServer;
using System;
using System.Threading;

namespace ERPC.Extras.WCF
{
   public class WCFSimpleRpcClient : ISimpleRpcClient
    {
        private readonly WCFConnectClientConfig _config;
        public bool IsAutoReconnection { get; set; } = true;
        public WCFSimpleRpcClient(WCFConnectClientConfig config)
        {
            _config = config;
        }

        private bool _isThread = false;
        object lockobj = new object();
        private IERpcServer ERpcServer { get; set; }
        private IClientRpc ClientRpc { get; set; }

        public event EventHandler<EventArgs> ConnectSuccess;
        public event EventHandler<EventArgs> DisconnectConnect;
        public event EventHandler<EventArgs> ConnectPrepare;

        public void Start()
        {
            ClientRpc = GetClientRpc();
            ThreadPool.QueueUserWorkItem(o => Connect());
        }

        /// <summary>
        /// Stop turns off reconnection and the retry loop before closing the transport.
        /// </summary>
        public void Stop()
        {
            IsAutoReconnection = false;
            IsConnect = false;
            _isThread = false;
            if (ClientRpc != null)
            {
                ClientRpc.Close();
            }
            if (ERpcServer != null)
            {
                ERpcServer = null;
            }
        }
        private bool IsConnect { get; set; }
        private void Reconnection()
        {
            if (IsAutoReconnection)
            {
                ThreadPool.QueueUserWorkItem(o => Connect());
            }
        }
        private void Connect()
        {
            try
            {
                // IsConnect guards against two Connect runs at once; it is cleared again after
                // success or on an exception so a later reconnect can proceed.
                lock (lockobj)
                {
                    if (IsConnect)
                    {
                        return;
                    }
                    IsConnect = true;
                }
                // Each attempt gets a new ERpcServer, so GetERpcServer returns a different object
                // after every reconnect.
                var eRpcServer = ClientRpc.GenerateERpcServer(_config);
                ERpcServer = eRpcServer;
                ConnectPrepare?.Invoke(this, EventArgs.Empty);
                _isThread = true;
                while (_isThread)
                {
                    if (!ClientRpc.Connect(_config, eRpcServer))
                    {
                        Thread.Sleep(2000);
                        continue;
                    }
                    IsConnect = false;
                    ConnectSuccess?.Invoke(this, EventArgs.Empty);
                    // Assigned only after success, replacing any OnClose the ERpcServer had.
                    this.ERpcServer.OnClose = () =>
                    {
                        DisconnectConnect?.Invoke(this, EventArgs.Empty);
                        Reconnection();
                    };
                    break;
                }
            }
            catch
            {
                IsConnect = false;
            }
        }

        public IERpcServer GetERpcServer()
        {
            return ERpcServer;
        }

        private IClientRpc GetClientRpc()
        {
            return new WCFClientRpc();
        }
    }
}
