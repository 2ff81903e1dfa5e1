/*
 * Duplex contract that clients call; Connect is one-way, while Send and Keeplive are two-way, so a
 * failed channel throws at the caller.
 */
using System;
using System.ServiceModel;

namespace ERPC.Extras.WCF.WCFServer
{
    [ServiceContract(CallbackContract = typeof(IWCFClientService))]
    public interface IWCFService
    {
        [OperationContract(IsOneWay = false)]
        void Send(byte[] bytes);

        [OperationContract(IsOneWay = true)]
        void Connect(WCFConnectInfo connectInfo);

        [OperationContract(IsOneWay = false)]
        void Keeplive(DateTime date);
    }
}
