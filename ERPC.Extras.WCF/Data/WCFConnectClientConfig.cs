/*
 * Client settings: endpoint URL, the Id sent on connect, and extra data.
 */
namespace ERPC.Extras.WCF.Data
{
   public class WCFConnectClientConfig
    {
        public string Url { get; set; }
        public string Id { get; set; }
        public string Extra { get; set; }
    }
}
