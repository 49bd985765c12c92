/*
 * Builds the resource server URLs the agent uses: criteria set and ack, notification and alert
 * acks, and log upload. It also resolves a message's URL and fetches typed objects from the
 * server.
 */
using System.Threading.Tasks;
using Privaro.Channels.Agent.Core.Models;
using Privaro.Channels.Business.Enums;

namespace Privaro.Channels.Agent.Helpers
{
    public interface IRessourceHelper
    {
        string GetRootResourcesUrl();

        string GetResourcesUrl();

        string GetSetCriteriaValuesUrl(string srvConnectionId);
        string GetAckCriteriaValuesUrl(string srvConnectionId);

        /// <summary>
        /// The ack type defaults to DELIVERY, so other acknowledgement stages must be requested
        /// explicitly.
        /// </summary>
        string GetAckNotificationsMessagesUrl(AckMessageType ackType = AckMessageType.DELIVERY);

        /// <summary>
        /// Alert acks also default to DELIVERY unless another stage is passed.
        /// </summary>
        string GetAckAlertsMessagesUrl(AckMessageType ackType = AckMessageType.DELIVERY);

        string PostAgentLogsUrl();

        string GetUrlFromMessage(IMessage message);

        /// <summary>
        /// The class constraint lets implementations return null when nothing is fetched.
        /// </summary>
        Task<T> GetFromServerAsync<T>(string uri) where T : class;
    }
}
