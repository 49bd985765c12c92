/*
 * Builds the JWT-header handler for the channels HTTP client from a response listener, user
 * settings and SSE helper.
 */
using Privaro.Channels.Agent.Core.Settings;

namespace Privaro.Channels.Agent.Helpers
{
    public interface IHttpClientHandlerHelper
    {
        public JwtTokenHeaderHandler GetChannelsHttpClientHandler(IHttpResponseListener httpResponseListener, IUserSettings userSettings, ISseHelper sseHelper);
    }
}
