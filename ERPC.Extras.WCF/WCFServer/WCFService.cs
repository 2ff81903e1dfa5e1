/*
 * Per-session WCF service object for one connected client. Connect builds a WCFRpcConnection whose
 * sends go out on the client's callback channel, wraps it in an ERpcServer, and reports it through
 * WCFCreateOrRemoveService tagged with the ServerId stamped by MyInstanceProvider. Incoming Send
 * and Keeplive calls become OnMessage deliveries, and Dispose, run when WCF releases the session
 * instance, raises OnClose and the remove notification.
 */
using ERPC;
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace ERPC.Extras.WCF.WCFServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, AddressFilterMode = AddressFilterMode.Any)]
    [GlobalExceptionBehaviour(typeof(GlobalExceptionHandler))]
    class WCFService : IWCFService, IDisposable
    {
        public string ServerId { get; set; }
        public WCFService(){          
        }
        public void Connect(WCFConnectInfo connectInfo)
        {
            Id = connectInfo.Id;
            var callback = OperationContext.Current.GetCallbackChannel<IWCFClientService>();         
            // Declared before the send delegate so the delegate can raise OnClose; it stays null
            // until the ERpcServer below is built, hence the null checks.
            ERpcServer rpcServer = null;
            WCFRpcConnection = new WCFRpcConnection(callback, this, bytes =>
            {
                try
                {
                    callback.Send(bytes);
                }
                catch (CommunicationObjectFaultedException clex)
                {
                    // Communication failures on the callback raise OnClose, which in turn removes
                    // the connection from its server; other exceptions are ignored.
                    rpcServer?.OnClose?.Invoke();
                }
                catch (CommunicationObjectAbortedException comax)
                {
                    rpcServer?.OnClose?.Invoke();
                }
                catch (Exception ex) when (ex is CommunicationException || ex is TimeoutException)
                {
                    rpcServer?.OnClose?.Invoke();
                }
                catch (Exception)
                {
                }
            });
            rpcServer = new ERpcServer(WCFRpcConnection, new RpcConfig
            {
                Id = connectInfo.Id,
            });
            rpcServer.OnClose += () =>
            {
                WCFCreateOrRemoveService.Instance.OnRemoveServer(ServerId, Id);
            };
            // The connect info is kept in the ERpcServer's context under this key.
            rpcServer.ContextDic.Add("_connectInfo", connectInfo);
            // InitServer is raised synchronously before the connection is added to any table,
            // letting subscribers prepare the ERpcServer first.
            WCFCreateOrRemoveService.Instance.OnInitServer(ServerId, connectInfo, rpcServer);    
            // Opening and registering happen on a pool thread after a 10 ms delay, off the one-way
            // Connect call.
            ThreadPool.QueueUserWorkItem(o =>
            {
                Thread.Sleep(10);
                WCFRpcConnection.OnOpen?.Invoke();
                WCFCreateOrRemoveService.Instance.OnAddServer(ServerId, connectInfo, rpcServer);
                //会话在加入前已关闭，则再移除一次
                if (_disposed)
                {
                    WCFCreateOrRemoveService.Instance.OnRemoveServer(ServerId, Id);
                }
            });
          
        }

        WCFRpcConnection WCFRpcConnection { get; set; }

        string Id { get; set; }   
        private volatile bool _disposed;
        /// <summary>
        /// Does nothing for a session that never called Connect; otherwise flags _disposed so the
        /// pending add above can undo itself.
        /// </summary>
        public void Dispose()
        {
            if (WCFRpcConnection == null)
            {
                return;
            }
            _disposed = true;
            WCFRpcConnection.OnClose?.Invoke();
            WCFCreateOrRemoveService.Instance.OnRemoveServer(ServerId,Id);
        }

        public void Keeplive(DateTime date)
        {
            if (WCFRpcConnection == null)
            {
                return;
            }
            // Heartbeats are delivered as a fixed two-byte message through the same OnMessage path
            // as data.
            WCFRpcConnection.OnMessage?.Invoke(new ReceiveBytes
            {
                Bytes = new byte[2] { 1, 2 },
                Count = 2,
                Offset = 0,
            });
        }

        public void Send(byte[] bytes)
        {
            if (WCFRpcConnection == null)
            {
                return;
            }
            WCFRpcConnection.OnMessage?.Invoke(new ReceiveBytes
            {
                Bytes = bytes,
                Count = bytes.Length,
                Offset = 0,
            });
        }
    }
}
