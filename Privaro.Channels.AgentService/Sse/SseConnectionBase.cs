/*
 * Manages one session's SSE connection. ConnectAsync closes any previous reader, obtains a new one
 * from the subclass's GetNewEventSourceReader, wires its events and starts it. Received messages
 * are deserialized and dispatched to an operation from OperationFactory. When a reader closes, a
 * one-shot timer schedules a reconnect unless HttpResponseStatusCode holds 403 or 401. A static
 * Mutex shared by every instance serializes reader creation, closing and message handling across
 * all sessions.
 */
using LaunchDarkly.EventSource;
using NLog;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Privaro.Channels.Agent;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Agent.Helpers;
using Privaro.Channels.AgentService.Operations;

namespace Privaro.Channels.AgentService.Sse
{
    public abstract class SseConnectionBase : ISseConnection, IHttpResponseListener
    {
        /// <summary>
        /// Shared by all connections. A Mutex is owned by the thread that acquired it, may be
        /// re-entered by that thread, and must be released by it.
        /// </summary>
        public static Mutex Mutex = new Mutex();
        public static Logger Logger { get; } = LogManager.GetCurrentClassLogger();

        protected int sessionId;
        protected string connectionUrl;
        /// <summary>
        /// Per-instance lock taken before the shared mutex, so messages for one connection are
        /// handled one at a time.
        /// </summary>
        protected object messageHandlingLock;
        protected System.Timers.Timer reconnectDelayTimer;

        protected abstract IRemovableEventSourceReader GetNewEventSourceReader();

        public SseConnectionBase(int sessionId, string connectionUrl)
        {
            this.sessionId = sessionId;
            this.connectionUrl = connectionUrl;
            HttpResponseStatusCode = HttpStatusCode.OK;
            messageHandlingLock = new object();
            // AutoReset false makes the timer fire once per Start. The interval is in
            // milliseconds, so a ReconnectDelay of 30000 waits 30 s, which the logs report as 30s.
            reconnectDelayTimer = new System.Timers.Timer(ChannelsConfiguration.ReconnectDelay) { AutoReset = false };
            // An async lambda attached to an event runs as async void, so exceptions are caught
            // here to keep them from escaping on the timer thread.
            reconnectDelayTimer.Elapsed += async (sender, e) =>
            {
                try
                {
                    await ConnectAsync();
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Elapsed timer unknown error {ex.Message}");
                }
            };
        }

        /// <summary>
        /// Creates and subscribes the new reader while holding the shared mutex. A failure is
        /// logged and not rethrown.
        /// </summary>
        private void InitializeNewEventSourceReader()
        {
            Mutex.WaitOne();

            try
            {
                Logger.Info($"Instantiating new event source reader");
                EventSourceReader = GetNewEventSourceReader();
                EventSourceReader.MessageReceived += MessageReceivedEventHandler;
                EventSourceReader.Closed += ClosedEventHandler;
                EventSourceReader.Error += ErrorEventHandler;
            }
            catch (Exception ex)
            {
                Logger.Warn($"Unexpected exception while initializing the connection : {ex.Message}");
            }
            finally
            {
                ReleaseMutex();
            }
        }

        public IRemovableEventSourceReader EventSourceReader { get; set; }

        public HttpStatusCode HttpResponseStatusCode { get; set; }

        public async Task ConnectAsync()
        {
            // A session that is no longer in ConnectionsManager is not reconnected, so a timer
            // that fires after the session has gone does nothing.
            if (!ConnectionsManager.Instance.ContainsKey(sessionId))
            {
                return;
            }

            ConnectionInfo connectionInfo = ConnectionsManager.Instance[sessionId];

            // While offline, no reconnect is scheduled. NetworkHelper restarts connections when a
            // network connection becomes identified and connected.
            if (false == Utils.IsConnectedToNetwork)
            {
                Logger.Warn($"Failed to connect {connectionInfo.DomainName}\\{connectionInfo.UserName} to url {connectionUrl}: the machine is not connected to network.");
                return;
            }

            try
            {
                // Closing first detaches the old reader's handlers and stops any pending timer, so
                // a stale reader cannot raise Closed and schedule a second reconnect.
                Close();
                InitializeNewEventSourceReader();
                Logger.Info($"Starting SSE connection to url {connectionUrl}");
                await EventSourceReader?.StartAsync();
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to connect {connectionInfo.DomainName}\\{connectionInfo.UserName} to url {connectionUrl}: {ex.Message}");
                Logger.Info($"Attempt to reconnect in {ChannelsConfiguration.ReconnectDelay / 1000}s ...");

                // Close stops the timer, so it has to run before the timer is started again.
                Close();
                reconnectDelayTimer.Start();
            }
        }

        public void Close()
        {
            Mutex.WaitOne();

            try
            {
                Logger.Info($"Closing connection of session {sessionId}");
                reconnectDelayTimer.Stop();
                // Handlers are removed before the reader is closed, so closing it does not run
                // ClosedEventHandler and start another reconnect.
                EventSourceReader?.RemoveAllEvents();
                EventSourceReader?.Close();
                EventSourceReader = null;
                Logger.Info($"Connection of session {sessionId} closed");
            }
            catch (Exception ex)
            {
                Logger.Warn($"Unexpected exception while closing the connection : {ex.Message}");
            }
            finally
            {
                ReleaseMutex();
            }
        }

        /// <summary>
        /// Disposing only closes the connection. The instance keeps its settings and can still
        /// connect again.
        /// </summary>
        public void Dispose()
        {
            Close();
            Logger.Info($"Session {sessionId} disposed");
        }

        /// <summary>
        /// Handles each message the reader delivers. The first log line reports the session as
        /// connected on every message, not only the first.
        /// </summary>
        protected virtual void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e)
        {
            Logger.Info($"Session {sessionId} connected to SSE server");

            ConnectionsManager connectionsManagerInstance = ConnectionsManager.Instance;

            if (false == connectionsManagerInstance.ContainsKey(sessionId))
            {
                Logger.Error($"No connection informations found for session {sessionId}");
                return;
            }

            lock (messageHandlingLock)
            {
                // Operations run while the shared mutex is held, so every other session's message
                // handling, connecting and closing waits until Execute returns.
                Mutex.WaitOne();

                try
                {
                    ConnectionInfo connectionInfo = connectionsManagerInstance[sessionId];
                    Logger.Info($"{connectionInfo.DomainName}\\{connectionInfo.UserName} > Message received from server : {e.Message.Name} - {e.Message.Data}");

                    // Messages with empty data are logged but not dispatched.
                    if (false == string.IsNullOrEmpty(e.Message.Data))
                    {
                        // The connection id stored by an earlier CONNECTIONID message is what is
                        // passed here.
                        Agent.Core.Models.IMessage message = MessageHelper.Deserialize(e.Message.Data, connectionInfo.ConnectionId);
                        IOperation operation = OperationFactory.Instance.Get(message.MessageType);
                        // Message types without a case give a null operation and are skipped.
                        // Exceptions thrown by an operation, such as an invalid GUID, are logged
                        // by the catch below.
                        operation?.Execute(sessionId, message);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message);
                }
                finally { ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Failures are logged instead of thrown, so a failed release, such as from a thread that
        /// does not own the mutex, cannot escape a finally block.
        /// </summary>
        public static void ReleaseMutex()
        {
            try
            {
                Mutex.ReleaseMutex();
            }
            catch (Exception ex)
            {
                Logger.Warn($"Unexpected exception while releasing mutex : {ex.Message}");
            }
        }

        /// <summary>
        /// Runs when a reader closes. The connection is torn down, and a reconnect is scheduled
        /// unless the last status was 403 or 401. After those two statuses no timer is started, so
        /// the session stays disconnected until ConnectAsync is called from elsewhere, for example
        /// by NetworkHelper.
        /// </summary>
        protected void ClosedEventHandler(object sender, StateChangedEventArgs e)
        {
            Logger.Warn($"Session {sessionId} disconnected from server: http response status code : {HttpResponseStatusCode}, SSE connection state : {e.ReadyState}");
            Close();

            if (HttpResponseStatusCode == HttpStatusCode.Forbidden)
            {
                Logger.Error($"Invalid licence");
                return;
            }

            if (HttpResponseStatusCode == HttpStatusCode.Unauthorized)
            {
                Logger.Error($"Unauthorized access to SSE server : please check your authentication information");
                return;
            }

            Logger.Info($"Attempt to reconnect in {ChannelsConfiguration.ReconnectDelay / 1000}s ...");
            reconnectDelayTimer.Start();
        }

        /// <summary>
        /// Errors are only logged here. This handler schedules no reconnect; that happens only in
        /// ClosedEventHandler and in the ConnectAsync catch.
        /// </summary>
        protected virtual void ErrorEventHandler(object sender, ExceptionEventArgs e)
        {
            string errorMessage = GetErrorMessage(e.Exception);
            Logger.Warn($"Session {sessionId} connection error message : {errorMessage}");
        }

        /// <summary>
        /// Retrieve a readable error message from an exception
        /// </summary>
        /// <param name="e">The exception to read</param>
        /// <returns>Readable error message</returns>
        protected string GetErrorMessage(Exception e)
        {
            string errorMessage = e.Message;

            // Only a WebException as the direct inner exception changes the text, to "<Status>
            // <Message>". Any other inner exception leaves the outer message unchanged.
            if (e.InnerException != null)
            {
                if (e.InnerException is WebException webException)
                {
                    errorMessage = $"{webException.Status} {webException.Message}";
                }
            }

            return errorMessage;
        }
    }
}
