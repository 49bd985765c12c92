using System.Net;
using System.Net.Http;

namespace Privaro.Channels.Agent.Helpers
{
    public class HttpProxyHandlerHelper : IHttpProxyHandlerHelper
    {
        public HttpClientHandler GetHandlerWithProxy()
        {
            // No Proxy is set, so the system default proxy applies, authenticated with the current
            // user's credentials.
            return new()
            {
                UseProxy = true,
                UseDefaultCredentials = true,
                DefaultProxyCredentials = CredentialCache.DefaultCredentials
            };
        }
    }
}
