/*
 * WebClient that decodes downloaded strings as UTF-8 and clears the proxy, both when it is
 * constructed and again before each response is fetched, so requests do not go through a proxy.
 */
using System.Net;
using System.Text;

namespace UpdaterLibrarySharedProject
{
    public class CustomWebClient : WebClient
    {
        public CustomWebClient()
            : base()
        {
            this.Proxy = null;
            this.Encoding = Encoding.UTF8;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            this.Proxy = null;
            return base.GetWebResponse(request);
        }
    }
}
