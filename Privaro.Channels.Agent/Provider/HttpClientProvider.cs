/*
 * Returns HttpClient instances from the injected factory, always under the single name
 * HttpClients.HttpClientName, so each client gets the configuration registered for that name.
 */
using System.Net.Http;

namespace Privaro.Channels.Agent.Provider
{
    public class HttpClientProvider : IHttpClientProvider
    {
        readonly IHttpClientFactory httpClientFactory;

        public HttpClientProvider(IHttpClientFactory httpClientFactory)
        {
            this.httpClientFactory = httpClientFactory;
        }

        public HttpClient GetClient()
        {
            return httpClientFactory.CreateClient(Core.Enums.HttpClients.HttpClientName);
        }
    }
}
