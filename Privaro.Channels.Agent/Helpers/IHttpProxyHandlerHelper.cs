/*
 * Supplies an HttpClientHandler with proxy settings applied.
 */
using System.Net.Http;

namespace Privaro.Channels.Agent.Helpers
{
    public interface IHttpProxyHandlerHelper
    {
        HttpClientHandler GetHandlerWithProxy();
    }
}
