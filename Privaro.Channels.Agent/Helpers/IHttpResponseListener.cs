/*
 * Holds the last observed HTTP status code so handlers can record it and other code can read it.
 */
using System.Net;

namespace Privaro.Channels.Agent.Helpers
{
    public interface IHttpResponseListener
    {
        public HttpStatusCode HttpResponseStatusCode { get; set; }
    }
}
