/*
 * Data the client sends on connect: its Id and extra data.
 */
using System.ServiceModel;

namespace ERPC.Extras.WCF.WCFServer
{
    public class WCFConnectInfo
    {
        public string Id { get; set; }

        public string Extra { get; set; }
    }
}
