/*
 * Client-side callback object for the duplex channel: Send forwards server-pushed bytes to
 * SendMessageCallback, dropping them while it is unset, and Stop and Dispose do nothing.
 */
using System;
using System.ServiceModel;

namespace ERPC.Extras.WCF.WCFServer
{
    [CallbackBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Multiple)]
    class ClientRobotService : IWCFClientService,IDisposable
    {
        public Action<byte[]> SendMessageCallback { get; set; }
        public void Dispose()
        {
        }

        public void Send(byte[] bytes)
        {
            SendMessageCallback?.Invoke(bytes);
        }

        public void Stop()
        {
        }
    }
}
