using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.AgentService
{
    public interface IChannelsAgentService
    {
        Task StartAsync(CancellationToken cancellationToken);

        Task StopAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Starts the agent if it's not running
        /// </summary>
        void Watchdog(List<SessionInfo> activeSessions);
    }
}
