/*
 * Forwards criteria values for a message. After the session check it sends only the message's
 * Content string, not the whole message, to the criteria script helper's SendCriteriaValuesAsync,
 * along with the current ConnectionInfo.ConnectionId as text.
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
    public class CriteriaScriptOperation : IOperation
    {
        private readonly ILogger<CriteriaScriptOperation> logger;
        private readonly IUserSettings userSettings;

        private readonly ICriteriaScriptHelper criteriaScriptHelper;

        public CriteriaScriptOperation(ILogger<CriteriaScriptOperation> logger, IUserSettings userSettings,ICriteriaScriptHelper criteriaScriptHelper)
        {
            this.logger = logger;
            this.userSettings = userSettings;
            this.criteriaScriptHelper = criteriaScriptHelper;          
        }

        public async Task ExecuteAsync(IMessage message)
        {
            logger.LogInformation("Starting execution");
            // This is the same guard as in the other operations: a null domain or user name throws
            // with the session id in the text, while empty strings pass through.
            if (userSettings.DomainName == null || userSettings.UserName == null)
            {                
                throw new ArgumentException($"No connection info linked to the session id {userSettings.SessionId}");
            }
            await criteriaScriptHelper.SendCriteriaValuesAsync(ConnectionInfo.ConnectionId.ToString(), message.Content);
            logger.LogInformation("Execution ended");
        }
    }
}
