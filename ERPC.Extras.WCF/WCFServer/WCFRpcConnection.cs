/*
 * Server-side IRpcConnection for one session: Send hands bytes to the delegate WCFService
 * supplies, which pushes them over the client's callback channel, while WCFService invokes
 * OnMessage and OnOpen for incoming traffic.
 */
using System;
using System.ServiceModel;

namespace ERPC.Extras.WCF.WCFServer
{
    class WCFRpcConnection: IRpcConnection
    {
        private readonly Action<byte[]> sendAction;
     
        public WCFRpcConnection(IWCFClientService robotClientService,IWCFService robotService,Action<byte[]> sendAction)
        {
            this.sendAction = sendAction;
            RobotClientService = robotClientService;
            RobotService = robotService;
            // OnLog starts as a no-op delegate rather than null.
            OnLog = err => {
            };
            
        }
        public string ConnectionId { get; set; }
        public Action<ReceiveBytes> OnMessage { get; set; }

        public Action OnOpen { get; set; }
        public Action OnClose { get; set; }

        public IWCFClientService RobotClientService { get; }
        public IWCFService RobotService { get; }

        public Action<string> OnLog { get; set; }

        public void Send(byte[] bytes)
        {
            sendAction?.Invoke(bytes);
        }
    }
}
