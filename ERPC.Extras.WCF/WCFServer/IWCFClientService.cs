/*
 * Callback contract the server uses to push bytes to a client; Stop is two-way, unlike Send.
 */
using System.ServiceModel;

namespace ERPC.Extras.WCF.WCFServer
{
    [ServiceContract]
    public interface IWCFClientService
    {
        // 单向且名称与IWCFService.Send不同：回调不在同一会话上等待应答
        [OperationContract(IsOneWay = true, Name = "SendCallback")]
        void Send(byte[] bytes);

        [OperationContract(IsOneWay = false)]
        void Stop();
    }
}
