using Privaro.Channels.Agent.Core.Settings;

namespace Privaro.Channels.Agent.Helpers
{
    public class HttpClientHandlerHelper : IHttpClientHandlerHelper
    {
        /// <summary>
        /// Builds a fresh handler on every call, so separate clients never share one instance.
        /// </summary>
        public JwtTokenHeaderHandler GetChannelsHttpClientHandler(IHttpResponseListener httpResponseListener, IUserSettings userSettings, ISseHelper sseHelper)
        {
            return new JwtTokenHeaderHandler(httpResponseListener, userSettings, sseHelper);
        }
    }
}
