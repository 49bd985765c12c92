/*
 * Processes logs stored while the agent was offline.
 */
using System.Threading.Tasks;

namespace Privaro.Channels.Agent.Helpers
{
    public interface ILoggerHelper
    {
        Task ProcessOfflineLogsAsync();
    }
}
