/*
 * Hands out the HttpClient used for requests.
 */
using System.Net.Http;

namespace Privaro.Channels.Agent.Provider
{
    public interface IHttpClientProvider
    {
        HttpClient GetClient();
    }
}
