/*
 * Holds one HTTP status code that callers can set and read.
 */
using System.Net;

namespace Privaro.Channels.Agent.Helpers
{
    public class HttpResponseListener : IHttpResponseListener
    {
        public HttpStatusCode HttpResponseStatusCode { get; set; }
    }
}
