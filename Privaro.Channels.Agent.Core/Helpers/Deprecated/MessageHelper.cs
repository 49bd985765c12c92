/*
 * Static JSON conversion between message text and IMessage: Deserialize parses a Message and
 * stamps the caller's connection id on it, and Serialize produces JSON with its quotes escaped.
 */
using System;
using Newtonsoft.Json;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.Agent.Core.Helpers.Deprecated
{
    public static class MessageHelper
    {
        [Obsolete("Should be replaced by not static implementation")]
        public static IMessage Deserialize(string message, string connectionId)
        {
            // connectionId must be Guid text, since Guid.Parse throws a FormatException otherwise.
            return Deserialize(message, Guid.Parse(connectionId));
        }

        [Obsolete("Should be replaced by not static implementation")]
        public static IMessage Deserialize(string message, Guid connectionId)
        {
            var jsonMessage = JsonConvert.DeserializeObject<Message>(message);
            jsonMessage.ConnectionId = connectionId;
            return jsonMessage;
        }

        [Obsolete("Should be replaced by not static implementation")]
        public static string Serialize(IMessage message)
        {
            var serializedMessage = JsonConvert.SerializeObject(message);

            // Each double quote gets a backslash, so {"a":1} becomes {\"a\":1}.
            return serializedMessage?.Replace("\"", "\\\"");
        }
    }
}
