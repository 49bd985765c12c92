/*
 * Sends criteria values for a server connection to a URL.
 */
using System.Threading.Tasks;

namespace Privaro.Channels.Agent.Helpers
{
    public interface ICriteriaScriptHelper
    {
        public Task SendCriteriaValuesAsync(string serverConnectionId, string criteriaUrl);
    }
}
