using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Threading.Tasks;
using Privaro.Channels.Agent.Core;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Agent.Core.Models;
using Privaro.Channels.Agent.Provider;
using Privaro.Channels.Business.Enums;

namespace Privaro.Channels.Agent.Helpers
{
    /// <summary>
    /// Same flow as Alert, with injected helpers and fully asynchronous calls.
    /// </summary>
    public class AlertHelper : IAlertHelper
    {
        private readonly IRessourceHelper ressourceHelper;
        private readonly IPathsHelper pathsHelper;
        private readonly IHttpRequestHelper requestHelper;
        private readonly ILogger<AlertHelper> logger;

        public AlertHelper(IRessourceHelper ressourceHelper, IPathsHelper pathsHelper, IHttpRequestHelper requestHelper, ILogger<AlertHelper> logger)
        {
            this.ressourceHelper = ressourceHelper;
            this.pathsHelper = pathsHelper;
            this.requestHelper = requestHelper;
            this.logger = logger;
        }

        /// <summary>
        /// Open the alert window.
        /// </summary>
        public async Task DisplayAlertAsync(string serverConnectionId, IMessage message)
        {
            try
            {
                string url = ressourceHelper.GetUrlFromMessage(message);

                var fileName = pathsHelper.GetFileNameFromUri(url, "alert.xml");
                // Returns an empty path when the URL is not absolute, and returns the target path
                // even when the download failed.
                string xmlPath = await requestHelper.TryDownloadAsync(url, fileName, "application/xml");

                if (!System.IO.File.Exists(xmlPath))
                {
                    logger.LogError("XML file {XmlPath} doesn't exist", xmlPath);
                    return;
                }

                logger.LogInformation("XML file {XmlPath} exists", xmlPath);

                // The alert opens only after confirmed delivery. The response is disposed when the
                // method exits.
                using var response = await PostDeliveryAckAsync(message);

                if (response != null && response.IsSuccessStatusCode)
                {
                    logger.LogInformation("Succeed to send acknowledgment");

                    // Start the agent alert exe with the xml path
                    await OpenAlertAsync(xmlPath, message);
                }
                else
                {
                    // StatusCode is null when every attempt ended without a response.
                    logger.LogWarning("Failed to send acknowledgment with code {StatusCode}", response?.StatusCode);
                }
            }
            catch (System.Exception e)
            {
                // All exceptions stop here, so callers never see a failure.
                logger.LogError(e, "Unknown error");
            }
        }

        private async Task<HttpResponseMessage?> PostDeliveryAckAsync(IMessage message)
        {
            return await requestHelper.PostAckAsync(message, ressourceHelper.GetAckAlertsMessagesUrl(AckMessageType.DELIVERY));
        }

        private async Task<HttpResponseMessage?> PostReadAckAsync(IMessage message)
        {
            return await requestHelper.PostAckAsync(message, ressourceHelper.GetAckAlertsMessagesUrl(AckMessageType.READ));
        }

        private async Task OpenAlertAsync(string xmlPath, IMessage message)
        {
            // Quotes keep a path that contains spaces as one argument.
            ApplicationLoader.Start(pathsHelper.GetAgentAlertPath(), @"--xml """ + xmlPath + @"""");

            // The read ack is sent right after launching and its response is disposed unread. A
            // non-boolean value throws FormatException, which DisplayAlertAsync logs.
            if (message.Options != null && message.Options.TryGetValue(AckMessageOptionsKey.HasReadAck, out object? value) && System.Convert.ToBoolean(value))
            {
                (await PostReadAckAsync(message))?.Dispose();
            }
        }

    }
}
