/*
 * Waits for a shutdown signal for a session and invokes the PipeClient callback, stopping when the
 * token is cancelled.
 */
using System.Threading;
using System.Threading.Tasks;
using static Privaro.Channels.Agent.IPC.PipeClient;

namespace Privaro.Channels.Agent.IPC
{
    public interface IPipeClient
    {
        public Task ListenForShutdown(int sessionId, ShutdownCallback shutdownCallback, CancellationToken token);
    }
}
