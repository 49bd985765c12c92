using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Privaro.Channels.Agent.Core.Models
{
    public class ChannelsProcess : IChannelsProcess
    {
        private readonly Process process;

        public ChannelsProcess(Process process)
        {
            this.process = process;
        }

        public void Kill()
        {
            process.Kill();
        }

        /// <summary>
        /// True when the process exited within the delay, false when the delay ran out.
        /// </summary>
        public async Task<bool> WaitForExitAsync(int milliseconds)
        {
            // The source cancels itself after the delay, and that cancellation maps to false. The
            // process keeps running, and disposing the source stops its timer.
            using var cancellation = new CancellationTokenSource(milliseconds);
            try
            {
                await process.WaitForExitAsync(cancellation.Token);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
    }
}
