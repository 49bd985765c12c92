/*
 * Builds the agent's server endpoint URLs from the configured resources server root and fetches
 * JSON objects from that server. Every API URL is rooted at the configured URL plus
 * "/resources/api/v1/".
 */
using System;
using System.Threading.Tasks;
using Privaro.Channels.Agent.Provider;
using Privaro.Channels.Business.Enums;
using Newtonsoft.Json;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.Agent.Helpers
{
    public class RessourceHelper(
        IChannelsConfiguration configuration,
        IHttpRequestHelper httpRequestHelper)
        : IRessourceHelper
    {

        public string GetRootResourcesUrl()
        {
            return configuration.ResourcesServerUrl;
        }

        public string GetResourcesUrl()
        {
            return GetRootResourcesUrl() + "/resources/api/v1/";
        }

        public string GetSetCriteriaValuesUrl(string srvConnectionId)
        {
            // For example, connection id "c1" gives root +
            // "/resources/api/v1/agent/c1/setcriteriavalues".
            return GetResourcesUrl() + "agent/" + srvConnectionId + "/setcriteriavalues";
        }

        public string GetAckCriteriaValuesUrl(string srvConnectionId)
        {
            return GetResourcesUrl() + "agent/" + srvConnectionId + "/ackcriteriavalues";
        }

        /// <summary>
        /// The ack type is sent as its integer value, for example type=0 for DELIVERY.
        /// </summary>
        public string GetAckNotificationsMessagesUrl(AckMessageType ackType = AckMessageType.DELIVERY)
        {
            return $"{GetResourcesUrl()}notifications-messages/ack?type={(int)ackType}";
        }

        public string GetAckAlertsMessagesUrl(AckMessageType ackType = AckMessageType.DELIVERY)
        {
            // The ack type is sent as its integer value, the same way as for notifications.
            return $"{GetResourcesUrl()}alerts-messages/ack?type={(int)ackType}";
        }

        public string GetUrlFromMessage(IMessage message)
        {
            // Content is appended directly to the root, without the API segment and without an
            // inserted separator.
            return GetRootResourcesUrl() + message.Content;
        }

        public string PostAgentLogsUrl()
        {
            // The endpoint that LoggerHelper posts merged offline logs to.
            return GetResourcesUrl() + "agent-logs";
        }

        /// <summary>
        /// Returns null when GetAsync returns null or an unsuccessful response; only a successful
        /// body is deserialized.
        /// </summary>
        public async Task<T> GetFromServerAsync<T>(string uri) where T : class
        {
            T result = null;

            var response = await httpRequestHelper.GetAsync(uri);
            if (response != null && response.IsSuccessStatusCode)
            {
                // The body is read as a string. A JSON body of "null" also yields null.
                result = JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }

            return result;
        }

    }
}
