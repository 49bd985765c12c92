/*
 * HTTP access for the agent: retried GET and POST, a single-attempt POST, message
 * acknowledgements, file downloads and local file path resolution.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.Agent.Helpers
{
    public interface IHttpRequestHelper
    {
        /// <summary>
        /// With the defaults of 30 attempts and 60000 ms delay, a failing request can keep a caller
        /// waiting up to about 29 minutes if the delay falls between attempts.
        /// </summary>
        public Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content, int maxNbOfAttempts = 30, int millisecondsDelay = 60000);

        public Task<HttpResponseMessage> GetAsync(string requestUri, int maxNbOfAttempts = 30, int millisecondsDelay = 60000);

        public Task<HttpResponseMessage> PostAckAsync(IMessage message, string ackUrl);

        public Task<string> TryDownloadAsync(string fileUri, string fileName, string acceptHeader);

        /// <summary>
        /// Use this where retrying would be wrong.
        /// </summary>
        public Task<HttpResponseMessage> PostNoRetryAsync(string requestUri, HttpContent content);

        public HttpClient GetHttpClient();

        string GetFilePath(string fileName, string basePath = "");
    }
}
