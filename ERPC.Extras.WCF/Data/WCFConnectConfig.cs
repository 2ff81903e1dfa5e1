/*
 * Server settings: the listening URL and an Id appended to ServerId.
 */
namespace ERPC.Extras.WCF.Data
{
   public class WCFConnectConfig
    {
        public string Url { get; set; }

        public string Id { get; set; }
    }
}
