/*
 * Client-side IRpcConnection: Send forwards bytes over the two-way Send of the duplex proxy that
 * WCFClientRpc assigns to RobotService.
 */
using System;
using System.ServiceModel;

namespace ERPC.Extras.WCF.WCFServer
{
    class WCFClientRpcConnection: IRpcConnection
    {
        public IWCFService RobotService { get; set; }
        public string ConnectionId { get; set; }  

        public Action<ReceiveBytes> OnMessage { get; set; }

        public Action OnOpen { get; set; }

        public Action OnClose { get; set; }

        public Action<string> OnLog { get; set; }

        public void Send(byte[] bytes)
        {
            try
            {
                // Before Connect assigns the proxy, outgoing bytes are dropped; any send exception
                // is caught and discarded.
                if(RobotService == null)
                {
                    return;
                }
                RobotService.Send(bytes);
            }
            catch(CommunicationObjectFaultedException cex)
            {
            }
            catch (Exception ex)
            {

            }     
        }
    }
}
