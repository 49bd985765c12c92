/*
 * Shows an alert message tied to a server connection id.
 */
using System.Threading.Tasks;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.Agent.Helpers
{
    public interface IAlertHelper
    {
        Task DisplayAlertAsync(string serverConnectionId, IMessage message);
    }
}
