using System;
using Newtonsoft.Json;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.Agent.Core.Helpers
{
    public class MessageHelper : IMessageHelper
    {
        /// <summary>
        /// Throws FormatException if connectionId is not a valid Guid string.
        /// </summary>
        public IMessage Deserialize(string message, string connectionId)
        {
            return Deserialize(message, Guid.Parse(connectionId));
        }

        /// <summary>
        /// connectionId is stamped onto the result, as the static variant in the Deprecated
        /// namespace does. A null or empty message yields null.
        /// </summary>
        public IMessage Deserialize(string message, Guid connectionId)
        {
            var jsonMessage = JsonConvert.DeserializeObject<Message>(message);
            if (jsonMessage != null)
                jsonMessage.ConnectionId = connectionId;

            return jsonMessage;
        }

        /// <summary>
        /// Every double quote is escaped, so {"a":1} becomes {\"a\":1}. The output is meant to be
        /// embedded inside another quoted string, not parsed directly.
        /// </summary>
        public string Serialize(IMessage message)
        {
            var serializedMessage = JsonConvert.SerializeObject(message);

            return serializedMessage?.Replace("\"", "\\\"");
        }
    }
}
