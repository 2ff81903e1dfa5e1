using System.ServiceModel;

namespace ERPC.Extras.WCF.WCFServer
{
    [ServiceContract]
    public interface IWCFClientService
    {
        [OperationContract(IsOneWay = false)]
        void Send(byte[] bytes);

        [OperationContract(IsOneWay = false)]
        void Stop();
    }
}
