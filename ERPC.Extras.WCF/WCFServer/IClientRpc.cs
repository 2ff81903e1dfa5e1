/*
 * Client transport contract: GenerateERpcServer builds the RPC server first, Connect attaches the
 * transport, Close tears it down.
 */
using ERPC.Extras.WCF.Data;

namespace ERPC.Extras.WCF.WCFServer
{
    public interface IClientRpc
    {
        bool Connect(WCFConnectClientConfig connectClientConfig,IERpcServer eRpcServer);
        void Close();
        IERpcServer GenerateERpcServer(WCFConnectClientConfig connectClientConfig);
    }
}
