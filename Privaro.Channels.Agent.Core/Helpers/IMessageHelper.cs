/*
 * Converts between message strings and IMessage objects. When deserializing, the connection id can
 * be given as a string or as a Guid.
 */
using System;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.Agent.Core.Helpers
{
    public interface IMessageHelper
    {
        IMessage Deserialize(string message, string connectionId);
        IMessage Deserialize(string message, Guid connectionId);
        string Serialize(IMessage message);
    }
}
