/*
 * Test variant of the SSE connection. It builds a TestEventSourceReader for the session with a
 * fifteen-minute read timeout, and sends every received message to a supplied callback instead of
 * dispatching operations. Connecting, closing and reconnecting are inherited from
 * SseConnectionBase unchanged.
 */
using LaunchDarkly.EventSource;
using System;
using System.Timers;
using Privaro.Channels.Agent;
using Privaro.Channels.Agent.Helpers;
using Privaro.Channels.AgentService.Sse;

namespace Privaro.Channels.AgentService.Tests
{
    public class TestSseConnection : SseConnectionBase
    {
        private readonly Action<object, MessageReceivedEventArgs> onMessageReceived;

        public TestSseConnection(int sessionId, string connectionUrl, Action<object, MessageReceivedEventArgs> onMessageReceived)
            : base(sessionId, connectionUrl)
        {
            this.onMessageReceived = onMessageReceived;
        }

        protected override IRemovableEventSourceReader GetNewEventSourceReader()
        {
            return new TestEventSourceReader(sessionId, Configuration.Builder(new Uri(connectionUrl))
                .HttpMessageHandler(
                    new JwtTokenHeaderHandler(this))
                .ReadTimeout(TimeSpan.FromMinutes(15))
                .Build());
        }

        protected override void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e)
        {
            // This override replaces the base handler, so no mutex is taken. With a null callback,
            // received messages are dropped.
            this.onMessageReceived?.Invoke(sender, e);
        }
    }
}
