/*
 * Runs an async action only after a quiet period. Each Debounce call disposes the pending timer
 * and starts a new one, so of a burst of calls only the last action runs, once, the given number
 * of milliseconds after that call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NetCore.AutoRegisterDi;

namespace Privaro.Channels.Agent.Network
{
    /// <summary>
    /// Transient, so each consumer gets its own dispatcher and debounces only its own calls.
    /// </summary>
    [RegisterAsTransient]
    public class DebounceDispatcher : IDebounceDispatcher
    {
        private Timer? timer;
        private readonly object lockObject = new();
        private readonly ILogger<DebounceDispatcher> logger;

        public DebounceDispatcher(ILogger<DebounceDispatcher> logger)
        {
            this.logger = logger;
        }

        public void Debounce(int milliseconds, Func<Task> action)
        {
            // The lock keeps concurrent calls from both disposing the same old timer and each
            // leaving a live timer behind.
            lock (lockObject)
            {
                logger.LogTrace("Debouncing event");

                // Disposing the old timer drops its pending action; an action that has already
                // started still runs to completion.
                timer?.Dispose();
                // Timeout.Infinite makes this a one-shot timer; an exception from the action is
                // logged here, so it does not end the process from the thread pool.
                timer = new Timer(
                    async _ =>
                    {
                        try
                        {
                            await action();
                        }
                        catch (Exception e)
                        {
                            logger.LogError(e, "The debounced action failed");
                        }
                    },
                    null,
                    milliseconds,
                    Timeout.Infinite
                );
            }
        }
    }
}
