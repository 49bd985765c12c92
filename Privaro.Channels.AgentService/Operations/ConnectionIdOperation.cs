/*
 * Links a session's connection info to the connection GUID carried in the message content. Later
 * operations read this as ConnectionId. An invalid GUID or a session without registered connection
 * info raises ArgumentException, which is left for the caller to handle.
 */
using NLog;
using System;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.AgentService.Operations
{
    class ConnectionIdOperation : IOperation
    {
        public static Logger Logger { get; } = LogManager.GetCurrentClassLogger();

        public void Execute(int sessionId, IMessage message)
        {
            Logger.Info($"Starting execution");

            if (!Guid.TryParse(message.Content, out var connectionId))
            {
                throw new ArgumentException($"{message.Content} is an invalid GUID");
            }

            if (!ConnectionsManager.Instance.ContainsKey(sessionId))
            {
                throw new ArgumentException($"Session {sessionId} has no SSE connection registered");
            }

            ConnectionsManager.Instance[sessionId].ConnectionId = connectionId;
            Logger.Info($"Session {sessionId} successfully linked to connection {connectionId}");

            Logger.Info($"Execution ended");
        }
    }
}
