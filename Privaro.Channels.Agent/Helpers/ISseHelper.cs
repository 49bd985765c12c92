/*
 * Supplies the SSE auth header and the per-user connection URL, and stores the connection id
 * carried in a message.
 */
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.Agent.Helpers
{
    public interface ISseHelper
    {
        public AuthenticationHeaderValue GetAuthenticationHeaderValue();

        public string GetSseConnectionUrl(string domainName, string userName);

        public Task SetConnectionId(IMessage message);
    }
}
