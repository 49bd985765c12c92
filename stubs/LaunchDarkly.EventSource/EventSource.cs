// Replacement for the LaunchDarkly.EventSource package (not served): a server-sent-events client.
// GET with Accept: text/event-stream; event/data/id lines, data lines joined with \n, dispatch on a
// blank line (name "message" by default). A non-2xx answer or a transport failure raises Error;
// each failed attempt or ended stream then raises Closed and retries after a backoff that starts at
// InitialRetryDelay, doubles up to MaxRetryDelay and resets after a successful open.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LaunchDarkly.EventSource
{
    public class EventSource : IDisposable
    {
        private readonly Configuration configuration;
        private readonly HttpClient httpClient;
        private readonly CancellationTokenSource shutdown = new CancellationTokenSource();
        private readonly object sync = new object();
        private CancellationTokenSource attempt;
        private TimeSpan retryDelay;
        private string lastEventId;

        public EventSource(Configuration configuration)
        {
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            httpClient = configuration.HttpClient ?? new HttpClient(configuration.HttpMessageHandler ?? new HttpClientHandler());
            retryDelay = configuration.InitialRetryDelay;
        }

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        public event EventHandler<StateChangedEventArgs> Opened;
        public event EventHandler<StateChangedEventArgs> Closed;
        public event EventHandler<ExceptionEventArgs> Error;

        public ReadyState ReadyState { get; private set; } = ReadyState.Raw;

        /// <summary>
        /// Connects, reads and reconnects until Close.
        /// </summary>
        public async Task StartAsync()
        {
            lock (sync)
            {
                if (ReadyState != ReadyState.Raw)
                {
                    throw new InvalidOperationException("The event source has already been started");
                }
                ReadyState = ReadyState.Connecting;
            }

            while (!shutdown.IsCancellationRequested)
            {
                CancellationTokenSource current;
                lock (sync)
                {
                    attempt = current = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
                    ReadyState = ReadyState.Connecting;
                }

                try
                {
                    await ReadStreamAsync(current.Token);
                }
                catch (OperationCanceledException) when (current.IsCancellationRequested)
                {
                    // Restart or Close dropped the stream.
                }
                catch (Exception exception)
                {
                    Error?.Invoke(this, new ExceptionEventArgs(exception));
                }
                finally
                {
                    current.Dispose();
                }

                if (shutdown.IsCancellationRequested)
                {
                    break;
                }

                ReadyState = ReadyState.Closed;
                Closed?.Invoke(this, new StateChangedEventArgs(ReadyState.Closed));

                var delay = retryDelay;
                // This stub doubles the delay with no jitter, unlike the LaunchDarkly package,
                // which randomizes each backoff delay.
                retryDelay = TimeSpan.FromTicks(Math.Min(retryDelay.Ticks * 2, configuration.MaxRetryDelay.Ticks));
                try
                {
                    await Task.Delay(delay, shutdown.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            ReadyState = ReadyState.Shutdown;
        }

        private async Task ReadStreamAsync(CancellationToken token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, configuration.Uri);
            request.Headers.Accept.ParseAdd("text/event-stream");
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            if (lastEventId != null)
            {
                request.Headers.TryAddWithoutValidation("Last-Event-ID", lastEventId);
            }

            using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode)
            {
                throw new EventSourceServiceUnsuccessfulResponseException((int)response.StatusCode);
            }

            ReadyState = ReadyState.Open;
            retryDelay = configuration.InitialRetryDelay;
            Opened?.Invoke(this, new StateChangedEventArgs(ReadyState.Open));

            using var stream = await response.Content.ReadAsStreamAsync(token);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            string eventName = null;
            var data = new StringBuilder();
            var hasData = false;

            while (true)
            {
                var readLine = reader.ReadLineAsync(token).AsTask();
                string line;
                if (configuration.ReadTimeout > TimeSpan.Zero)
                {
                    try
                    {
                        line = await readLine.WaitAsync(configuration.ReadTimeout, token);
                    }
                    catch (TimeoutException)
                    {
                        throw new ReadTimeoutException();
                    }
                }
                else
                {
                    line = await readLine;
                }

                if (line == null)
                {
                    return;
                }

                if (line.Length == 0)
                {
                    if (hasData)
                    {
                        MessageReceived?.Invoke(this, new MessageReceivedEventArgs(
                            new MessageEvent(eventName ?? "message", data.ToString(), lastEventId, configuration.Uri)));
                    }
                    eventName = null;
                    data.Clear();
                    hasData = false;
                    continue;
                }

                if (line[0] == ':')
                {
                    continue;
                }

                var colon = line.IndexOf(':');
                var field = colon < 0 ? line : line.Substring(0, colon);
                var value = colon < 0 ? string.Empty : line.Substring(colon + 1);
                if (value.StartsWith(' '))
                {
                    value = value.Substring(1);
                }

                switch (field)
                {
                    case "event":
                        eventName = value;
                        break;
                    case "data":
                        if (hasData)
                        {
                            data.Append('\n');
                        }
                        data.Append(value);
                        hasData = true;
                        break;
                    case "id":
                        lastEventId = value;
                        break;
                }
            }
        }

        /// <summary>
        /// Drops the current stream and connects again, with the backoff reset when asked.
        /// </summary>
        public void Restart(bool resetBackoffDelay)
        {
            lock (sync)
            {
                if (resetBackoffDelay)
                {
                    retryDelay = configuration.InitialRetryDelay;
                }
                try
                {
                    attempt?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        public void Close()
        {
            lock (sync)
            {
                if (!shutdown.IsCancellationRequested)
                {
                    shutdown.Cancel();
                }
                ReadyState = ReadyState.Shutdown;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
