/*
 * Sends toast notifications and parses toast argument strings back into a URL or Message.
 */
using System.Threading.Tasks;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.Agent.Helpers
{
    public interface INotificationHelper
    {
        Task SendToastAsync(string serverConnectionId, IMessage message);

        string GetUrlFromArgument(string arguments);

        Message GetMessageFromArgument(string arguments);
    }
}
