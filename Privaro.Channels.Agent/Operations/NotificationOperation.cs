/*
 * Sends a notification message as a toast. When the session's domain and user name are both set,
 * it hands the message and the current ConnectionInfo.ConnectionId, as text, to the notification
 * helper.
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
    public class NotificationOperation : IOperation
    {
        private readonly ILogger<NotificationOperation> logger;
        private readonly IUserSettings userSettings;

        private readonly INotificationHelper notificationHelper;


        public NotificationOperation(ILogger<NotificationOperation> logger, IUserSettings userSettings, INotificationHelper notificationHelper)
        {
            this.logger = logger;
            this.userSettings = userSettings;

            this.notificationHelper = notificationHelper;
        }

        public async Task ExecuteAsync(IMessage message)
        {
            logger.LogInformation("Starting execution");

            // The check runs before anything is sent. A session without a domain or user name gets
            // an ArgumentException naming its session id, and no toast is sent.
            if (userSettings.DomainName == null || userSettings.UserName == null)
            {
                throw new ArgumentException($"No connection info linked to the session id {userSettings.SessionId}");
            }

            await notificationHelper.SendToastAsync(ConnectionInfo.ConnectionId.ToString(), message);

            logger.LogInformation("Execution ended");
        }
    }
}
