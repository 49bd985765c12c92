/*
 * Reacts to network address and availability changes by probing the server's health and
 * reconnecting the SSE connection once the server is reachable. Each event is debounced by five
 * seconds. The delayed callback cancels any reconnect loop still running by swapping in a fresh
 * CancellationTokenSource, then starts a new loop tied to the new token. The loop probes and
 * sleeps with a growing, randomized backoff between failed attempts. It stops on a successful
 * reconnect, on a Cancelled probe, or when a newer event cancels its token. None of this runs
 * until RegisterNetworkEventHandlers has been called.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Humanizer;
using Microsoft.Extensions.Logging;
using NetCore.AutoRegisterDi;
using Privaro.Channels.Agent.Enums;
using Privaro.Channels.Agent.Models;
using Privaro.Channels.Agent.Provider;
using Privaro.Channels.Agent.SSE;
using Privaro.Channels.Agent.Wrapper;

namespace Privaro.Channels.Agent.Network
{
    /// <summary>
    /// Singleton, so all events share the one cts field and the one debounce dispatcher.
    /// </summary>
    [RegisterAsSingleton]
    public class NetworkChangeHandler : INetworkChangeHandler
    {
        private readonly INetworkEvents networkEvents;
        private readonly INetworkStatus networkStatus;
        private readonly ISseConnection sseConnection;
        private readonly IDebounceDispatcher debounceDispatcher;
        private readonly IHttpClientProvider httpClientProvider;
        private readonly IRandomWrapper randomWrapper;
        private readonly ILogger<NetworkChangeHandler> logger;
        /// <summary>
        /// Quiet period applied to both kinds of event.
        /// </summary>
        private readonly int DEBOUNCETIME = 5000; //ms

        /// <summary>
        /// Backoff windows in seconds, indexed by attempt: attempt 1 waits 0–2 s, attempt 2 waits
        /// 2–5 s, and attempt 5 and later wait 30–60 s.
        /// </summary>
        protected List<IntRange> jitterIntervals = new List<IntRange>()
        {
            new IntRange(0, 2),
            new IntRange(2, 5),
            new IntRange(5, 10),
            new IntRange(10, 30),
            new IntRange(30, 60)
        };

        /// <summary>
        /// Volatile and replaced with Interlocked.Exchange, so a loop that starts after a swap
        /// reads the newest source.
        /// </summary>
        private volatile CancellationTokenSource cts = new CancellationTokenSource();

        public NetworkChangeHandler(INetworkEvents networkEvents,
            INetworkStatus networkStatus,
            ISseConnection sseConnection,
            IDebounceDispatcher debounceDispatcher,
            IHttpClientProvider httpClientProvider,
            IRandomWrapper randomWrapper,
            ILogger<NetworkChangeHandler> logger)
        {
            this.networkEvents = networkEvents;
            this.networkStatus = networkStatus;
            this.sseConnection = sseConnection;
            this.debounceDispatcher = debounceDispatcher;
            this.httpClientProvider = httpClientProvider;
            this.randomWrapper = randomWrapper;
            this.logger = logger;
        }

        public void RegisterNetworkEventHandlers()
        {
            logger.LogDebug("Register handlers for network changes");
            // Subscribes to process-wide NetworkChange events; calling this twice would run each
            // handler twice per event.
            networkEvents.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
            networkEvents.NetworkAddressChanged += NetworkAddressChanged;
        }

        public void NetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        {   
            // Both handlers share one dispatcher, so an address change within five seconds of an
            // availability change replaces it, and only the later callback runs.
            debounceDispatcher.Debounce(DEBOUNCETIME, async () => await NetworkAvailabilityChangedCallbackAsync(e));
        }

        protected async Task NetworkAvailabilityChangedCallbackAsync(NetworkAvailabilityEventArgs e)
        {
            logger.LogInformation("Network availability changed: IsAvailable={IsAvailable}", e.IsAvailable);

            // The swap comes first so the loop started below reads the new token. The old token is
            // then cancelled, which stops the previous loop's probe or backoff delay, and its
            // source is disposed.
            var previous = Interlocked.Exchange(ref cts, new CancellationTokenSource());
            previous.Cancel();
            previous.Dispose();
            
            // When the network went away, this only cancels the running loop; reconnection waits
            // for a later event.
            if(e.IsAvailable) { await TryReconnectAsync(); }
        }

        public void NetworkAddressChanged(object? sender, EventArgs e)
        {
            debounceDispatcher.Debounce(DEBOUNCETIME, async () => await NetworkAddressChangedCallbackAsync());
        }

        protected async Task NetworkAddressChangedCallbackAsync()
        {
            logger.LogInformation("Network Address changed");

            var previous = Interlocked.Exchange(ref cts, new CancellationTokenSource());
            previous.Cancel();
            previous.Dispose();

            await TryReconnectAsync();
        }

        protected async Task TryReconnectAsync()
        {
            int attempt = 0;
            // The token is captured once, so this loop ends when a later event cancels the source
            // it started with.
            CancellationToken token = cts.Token;
            // One client is obtained per loop and disposed when the loop ends.
            using (HttpClient client = httpClientProvider.GetClient())
            {
                while (!token.IsCancellationRequested)
                {
                    var result = await networkStatus.GetConnectivityStatus(client, token);

                    logger.LogInformation("Connectivity result: {ConnectivityStatus}", result.Humanize());
                    // Cancelled means the probe itself saw this loop's token cancelled.
                    if (result == ConnectionStatus.Cancelled)
                    {
                        break; 
                    }
                    if (result == ConnectionStatus.Connected)
                    {
                        try
                        {
                            // A successful Reconnect ends the loop; if it throws, the failure
                            // counts as an attempt and the loop backs off, then probes again.
                            sseConnection.Reconnect();
                            break;
                        }
                        catch (Exception ex)
                        {
                            logger.LogWarning(ex, "An error occured while trying to reconnect following a successful ping after a network change");
                            attempt++;
                            await DelayWithBackoffAsync(attempt, token); // always sleep between retries
                            continue;
                        }
                    }

                    // Every other status, such as Timeout, DnsFailure or CaptivePortal, is retried
                    // after the backoff.
                    attempt++;                         // always sleep between retries  
                    await DelayWithBackoffAsync(attempt, token);
                }
            }
        }

        private async Task DelayWithBackoffAsync(int attempt, CancellationToken token)
        {
            TimeSpan delay = ComputeBackoff(attempt);
            try
            {
                // Cancellation is swallowed here; the while condition then sees the cancelled
                // token and the loop exits.
                await Task.Delay(delay, token);
            }
            catch (OperationCanceledException)
            {
                logger.LogInformation("Cancelled Backoff delay for reconnection");
            }
        }

        protected TimeSpan ComputeBackoff(int attempt)
        {
            // attempt is 1 after the first failure, so it maps to index 0, and every attempt past
            // 5 stays on the last window. For example, attempt 3 gives index 2, the 5–10 s window.
            int index = Math.Min(attempt - 1, jitterIntervals.Count - 1);
            var interval = jitterIntervals[index];
            // Seconds become milliseconds. With a random value of 0.5 on attempt 3, the delay is
            // 5000 + 0.5 × (10000 − 5000) = 7500 ms.
            int baseMin = interval.Min * 1000;
            int baseMax = interval.Max * 1000;

            // jitter in [min, max]
            return TimeSpan.FromMilliseconds(baseMin + randomWrapper.GetRandomDouble() * (baseMax - baseMin));
        }
    }
}
