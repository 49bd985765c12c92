/*
 * Builds the production event source reader for a session. The reader targets the connection URL,
 * sends requests through a JWT header handler bound to this connection, and uses a two-minute read
 * timeout.
 */
using LaunchDarkly.EventSource;
using System;
using Privaro.Channels.Agent.Helpers;

namespace Privaro.Channels.AgentService.Sse
{
    public class SseConnection : SseConnectionBase
    {
        public SseConnection(int sessionId, string connectionUrl)
            : base(sessionId, connectionUrl)
        { }

        protected override IRemovableEventSourceReader GetNewEventSourceReader()
        {
            return new RemovableEventSourceReader(Configuration
                .Builder(new Uri(connectionUrl))
                .HttpMessageHandler(new JwtTokenHeaderHandler(this))
                .ReadTimeout(TimeSpan.FromMinutes(2))
                .Build());
        }
    }
}
