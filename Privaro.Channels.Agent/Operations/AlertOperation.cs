/*
 * Shows an alert for an incoming message. It first checks that the session has both a domain and a
 * user name. It then passes the message to the alert helper, together with the current
 * ConnectionInfo.ConnectionId as text.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Privaro.Channels.Agent.Core.Models;
using Privaro.Channels.Agent.Core.Settings;
using Privaro.Channels.Agent.Helpers;
using Privaro.Channels.Agent.SSE;

namespace Privaro.Channels.Agent.Operations
{
    public class AlertOperation : IOperation
    {
        private readonly ILogger<AlertOperation> logger;
        private readonly IUserSettings userSettings;
        private readonly IAlertHelper alertHelper;

        public AlertOperation(ILogger<AlertOperation> logger, IUserSettings userSettings, IAlertHelper alertHelper)
        {
            this.logger = logger;
            this.userSettings = userSettings;
            this.alertHelper = alertHelper;
        }

        public async Task ExecuteAsync(IMessage message)
        {
            logger.LogInformation("Starting execution");
            
            // Only null is rejected here; an empty string passes. When this runs from
            // SseConnection's message handler, the thrown exception is caught and logged there.
            if (userSettings.DomainName == null || userSettings.UserName == null)
            {
                throw new ArgumentException($"No connection info linked to the session id {userSettings.SessionId}");
            }

            await alertHelper.DisplayAlertAsync(ConnectionInfo.ConnectionId.ToString(), message);

            logger.LogInformation("Execution ended");
        }
    }
}
