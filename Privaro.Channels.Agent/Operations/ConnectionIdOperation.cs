/*
 * Handles the connection-id message. Once the session's domain and user name are both set, it
 * hands the whole message to the SSE helper's SetConnectionId. Unlike the alert, notification and
 * criteria operations, it does not read ConnectionInfo.ConnectionId itself.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Privaro.Channels.Agent.Core.Models;
using Privaro.Channels.Agent.Core.Settings;
using Privaro.Channels.Agent.Helpers;

namespace Privaro.Channels.Agent.Operations
{
    /// <summary>
    /// Operation that was triggered when client receive the ConnectionIDMessage from the server
    /// </summary>
    public class ConnectionIdOperation : IOperation
    {
        private readonly ILogger<ConnectionIdOperation> logger;
        private readonly IUserSettings userSettings;
        private readonly ISseHelper sseHelper;

        public ConnectionIdOperation(ILogger<ConnectionIdOperation> logger, IUserSettings userSettings,ISseHelper sseHelper)
        {
            this.logger = logger;
            this.userSettings = userSettings;
            this.sseHelper = sseHelper;
        }

        public async Task ExecuteAsync(IMessage message)
        {
            logger.LogInformation("Starting execution");

            // A null domain or user name fails the whole operation with an ArgumentException
            // naming the session id, so SetConnectionId is never called for such a session.
            if (userSettings.DomainName == null || userSettings.UserName == null)
            {
                throw new ArgumentException($"No connection info linked to the session id {userSettings.SessionId}");
            }
            else
            {                
                await sseHelper.SetConnectionId(message);
            }
            logger.LogInformation("Execution ended");
        }
    }
}
