/*
 * Keeps one server-sent events connection per session and turns each incoming event into an
 * operation. ConnectAsync and Reconnect build a reader through InitializeNewEventSourceReader,
 * which wires three handlers. Messages are deserialized and run by the operation the factory
 * picks, one at a time under a semaphore. Errors record an HTTP status code, which the closed
 * handler later reads to log forbidden or unauthorized access. Close sets the reader to null, so
 * the next Reconnect builds a new reader instead of restarting the old one.
 */
using LaunchDarkly.EventSource;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetCore.AutoRegisterDi;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Privaro.Channels.Agent.Configuration;
using Privaro.Channels.Agent.Core.Enums;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Agent.Core.Settings;
using Privaro.Channels.Agent.Helpers;
using Privaro.Channels.Agent.Operations;

namespace Privaro.Channels.Agent.SSE
{
    /// <summary>
    /// Maintains the SSE connection
    /// </summary>
    [RegisterAsSingleton]
    public class SseConnection : ISseConnection
    {
        private readonly ILogger<SseConnection> logger;
        /// <summary>
        /// Read once at construction. It supplies the read timeout and the retry delays, in
        /// milliseconds.
        /// </summary>
        private readonly AppSettings appSettings;
        private readonly IUserSettings userSettings;
        private readonly IOperationFactory operationFactory;
        private readonly ISseHelper sseHelper;
        private readonly IMessageHelper messageHelper;
        private readonly IHttpResponseListener httpResponseListener;
        private readonly IHttpClientHandlerHelper httpClientHandlerHelper;
        private readonly IHttpClientFactory httpClientFactory;

        /// <summary>
        /// Instance of EventSourceReader used to listen for server-sent events (see https://docs.microsoft.com/fr-fr/aspnet/core/signalr/background?view=aspnetcore-6.0&tabs=visual-studio#creating-a-signalr-client)
        /// </summary>
        private IRemovableEventSourceReader? eventSourceReader { get; set; }

        /// <summary>
        /// HttpStatusCode of the last received response when requesting SSE connection to the SSE server
        /// </summary>
        private HttpStatusCode httpResponseStatusCode { get; set; }


        /// <summary>
        /// Guards building and closing the reader, so InitializeNewEventSourceReader and Close
        /// never overlap. A Mutex belongs to the thread that took it, and a release from another
        /// thread throws, which ReleaseMutex only logs.
        /// </summary>
        private readonly Mutex mutex = new Mutex();
        /// <summary>
        /// Held for the whole of Reconnect, so two reconnection attempts never overlap. Building a
        /// new reader inside Reconnect still takes mutex as well.
        /// </summary>
        private readonly Mutex reconnectionMutex = new();

        /// <summary>
        /// Semaphore is permitting only 1 entry at a time. Used to synchronize Message Received event handling.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new(1, 1);

        public SseConnection(IOptions<AppSettings> options,
            IUserSettings userSettings,
            IOperationFactory operationFactory,
            ISseHelper sseHelper,
            IMessageHelper messageHelper,
            IHttpResponseListener httpResponseListener,
            ILogger<SseConnection> logger,
            IHttpClientHandlerHelper httpClientHandlerHelper,
            IHttpClientFactory httpClientFactory)

        {
            this.userSettings = userSettings;
            this.operationFactory = operationFactory;
            this.appSettings = options.Value;
            this.sseHelper = sseHelper;
            this.messageHelper = messageHelper;
            this.httpResponseListener = httpResponseListener;
            this.logger = logger;
            this.httpClientHandlerHelper = httpClientHandlerHelper;
            this.httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Establish a connection from client to server using the "EventSource-Lite" library from launchdarkly 
        /// </summary>
        /// <see cref="https://github.com/launchdarkly/dotnet-eventsource"/>
        public async Task ConnectAsync()
        {
            // The connection is refused when either name is empty, so the null-forgiving operators
            // below only pass known values to the URL builder.
            if (String.IsNullOrEmpty(userSettings.UserName) || String.IsNullOrEmpty(userSettings.DomainName))
            {
                // In this case nothing is built or started and no exception is raised, so the
                // caller gets a completed task with no connection.
                logger.LogError("User name or/and domain name unknown: unable to initiate a connection");
            }
            else
            {
                try
                {
                    InitializeNewEventSourceReader();
                   
                    logger.LogInformation("Starting SSE connection to url {SseUrl}", sseHelper.GetSseConnectionUrl(userSettings.DomainName!, userSettings.UserName!));
                    
                    // start listening for events sent via http
                    if (eventSourceReader != null)
                    {
                        await eventSourceReader.StartAsync();
                    }                  
                }
                catch (Exception e)
                {
                    // The exception is logged and not rethrown, and no retry is scheduled here.
                    // The delay is logged in whole seconds by integer division: 5000 ms shows as 5
                    // and 1500 ms as 1.
                    logger.LogError(e, "Failed to connect {DomainName}\\{Username} to url {SseUrl}", userSettings.DomainName, userSettings.UserName,sseHelper.GetSseConnectionUrl(userSettings.DomainName!, userSettings.UserName!));
                    logger.LogInformation("Attempt to reconnect in {DelayInSeconds}s ...", appSettings.ReconnectDelay/1000);
                }
            }           
        }

        private void InitializeNewEventSourceReader()
        {
            logger.LogTrace("* Event source reader init Waiting for mutex");
            // Blocks until Close or another initialization releases the mutex. The work inside is
            // synchronous, so the same thread takes and releases it.
            mutex.WaitOne();
            logger.LogTrace("* Event source reader init Got mutex");
            try
            {
                logger.LogInformation("Instantiating new event source reader");
                // If building the reader throws, the field is cleared, so no stale reader is started;
                // the exception is only logged.
                eventSourceReader = GetNewEventSourceReader();
               
                // The handler is an async void lambda, so it returns to the reader at its first
                // pending await. Messages are kept from overlapping by the semaphore in
                // MessageReceivedEventHandlerAsync, not by this wiring.
                eventSourceReader.MessageReceived += async (sender, eventArgs) =>
                {
                    await MessageReceivedEventHandlerAsync(sender, eventArgs);                    
                };

                eventSourceReader.Closed += ClosedEventHandler;
                eventSourceReader.Error += ErrorEventHandler;
            }
            catch (Exception exception)
            { 
                logger.LogWarning(exception,"Unexpected exception while initializing the connection : {Message}", exception.Message);
                eventSourceReader = null;
            }
            finally
            {
                logger.LogTrace("* Event source reader init Releasing mutex");
                // Released in finally so that a failed build does not leave Close and later
                // initializations waiting forever.
                ReleaseMutex(mutex);
            }
        }

        /// <summary>
        /// Close the connection from client to server 
        /// </summary>
        /// <see cref="https://github.com/launchdarkly/dotnet-eventsource"/>
        public void Close()
        {
            logger.LogTrace("* Closing event source reader Waiting for mutex");
            // Uses the same mutex as InitializeNewEventSourceReader, so a reader cannot be closed
            // halfway through being built and wired.
            mutex.WaitOne();
            logger.LogTrace("* Closing event source reader Got mutex");
            try
            {
                logger.LogDebug("Closing connection of session {SessionId}", userSettings.SessionId);
                // RemoveAllEvents runs before Close. The field is then set to null, which sends
                // the next Reconnect down the path that builds a new reader rather than calling
                // Restart.
                eventSourceReader?.RemoveAllEvents();
                eventSourceReader?.Close();
                eventSourceReader = null;
                logger.LogInformation("Connection of session {SessionId} closed", userSettings.SessionId);
            }
            catch (Exception exception)
            {
                // Failures are only logged. If RemoveAllEvents or Close throws, the field keeps
                // the old reader.
                logger.LogWarning(exception,"Unexpected exception while closing the connection : {Message}",exception.Message);
            }
            finally
            {
               
                logger.LogTrace("* Closing event source reader Releasing mutex");
                ReleaseMutex(mutex);
            }
        }

        /// <summary>
        /// Instantiate a SSE listener (EventSource Reader) to receive events sent by the server 
        /// </summary>
        protected IRemovableEventSourceReader GetNewEventSourceReader()
        {
            sseHelper.GetAuthenticationHeaderValue();
            // A new handler is built for every reader, from the response listener, the user
            // settings and the SSE helper.
            var httpClientHandler = httpClientHandlerHelper.GetChannelsHttpClientHandler(httpResponseListener,userSettings,sseHelper);

            // Timings come from the settings in milliseconds. With SseRequestTimeout 120000 and
            // ReconnectDelay 5000, a stream silent for 2 minutes times out and the first retry
            // waits 5 s. Retry delays are capped at 3 minutes, the figure the Reconnect log
            // mentions.
            var eventSourceConfiguration = LaunchDarkly.EventSource.Configuration.Builder(new Uri(sseHelper.GetSseConnectionUrl(userSettings.DomainName!, userSettings.UserName!)))
                .HttpClient(httpClientFactory.CreateClient(HttpClients.HttpClientName))
                .HttpMessageHandler(httpClientHandler)
                .ReadTimeout(TimeSpan.FromMilliseconds(appSettings.SseRequestTimeout))
                .InitialRetryDelay(TimeSpan.FromMilliseconds(appSettings.ReconnectDelay))
                .MaxRetryDelay(TimeSpan.FromMinutes(3))
                .Build();

            logger.LogDebug("Instanciate new EventSourceReader");

            return new RemovableEventSourceReader(eventSourceConfiguration);
        }

        /// <summary>
        /// Event triggered when a message is received from the server
        /// </summary>       
        protected virtual async Task MessageReceivedEventHandlerAsync(object? sender, MessageReceivedEventArgs e)
        {
            logger.LogInformation("Session {SessionId} connected to SSE server",userSettings.SessionId);            
            // A message for a session without a domain or user name is logged and dropped without
            // taking the semaphore.
            if (userSettings.DomainName == null || userSettings.UserName == null)
            {
                logger.LogError("No connection informations found for session {SessionId}",userSettings.SessionId);
            }
            else
            {
                // Lets one message through at a time, so operations never run concurrently on this
                // connection. A second message waits here until the first operation finishes.
                await semaphore.WaitAsync();
                try
                {
                    logger.LogInformation("{DomainName}\\{Username} > Message received from server : {MessageName} - {MessageData}", userSettings.DomainName, userSettings.UserName, e.Message.Name, e.Message.Data);

                    if (!String.IsNullOrEmpty(e.Message.Data))
                    {   
                        // ConnectionInfo.ConnectionId is read at the moment each message arrives
                        // and passed in with the data.
                        var message = messageHelper.Deserialize(e.Message.Data, SSE.ConnectionInfo.ConnectionId);
                        // When the factory returns null, no operation runs and nothing more is
                        // logged.
                        IOperation? operation = operationFactory.GetOperation(message.MessageType);
                        if (operation != null)
                        {
                            await operation.ExecuteAsync(message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from deserializing or from an operation are logged here and go no
                    // further. This includes the ArgumentException the operations throw for a
                    // missing user.
                    logger.LogError(ex, "Error while executing operation");
                }
                finally
                {
                    // Released in finally so that one failing message does not block all later
                    // ones.
                    semaphore.Release();
                }
            }
        }

        /// <summary>
        /// Event triggered when the connection is closed
        /// </summary>        
        protected void ClosedEventHandler(object? sender, StateChangedEventArgs e)
        {
            logger.LogWarning("Session {SessionId} disconnected from server: http response status code : {StatusCode}, SSE connection state : {ConnectionState}",userSettings.SessionId,httpResponseStatusCode,e.ReadyState);
                               
            // Compares the status that ErrorEventHandler stored most recently. A forbidden or
            // unauthorized status only adds an error log; this handler triggers no reconnect or
            // close.
            if (httpResponseStatusCode == HttpStatusCode.Forbidden)
            {
                logger.LogError("Forbidden access detected");
            }
            
            if (httpResponseStatusCode == HttpStatusCode.Unauthorized)
            {                
                logger.LogError("Unauthorized access to SSE server : please check your authentication information");
            }
        }

        /// <summary>
        /// Event triggered when a connection error occurs
        /// </summary>        
        protected virtual void ErrorEventHandler(object? sender, ExceptionEventArgs e)
        {
            var errorMessage = GetErrorMessage(e.Exception);            

            // The comparison is on the exact type, so subclasses of either exception take the last
            // branch.
            if (e.Exception.GetType() == typeof(EventSourceServiceUnsuccessfulResponseException))
            {
                // The library's integer status is cast straight to HttpStatusCode; for example,
                // 401 becomes Unauthorized.
                httpResponseStatusCode = (HttpStatusCode)((EventSourceServiceUnsuccessfulResponseException)e.Exception).StatusCode;
            }
            else if (e.Exception.GetType() == typeof(HttpRequestException))
            {
                // A request exception without a status code is recorded as 503 ServiceUnavailable.
                httpResponseStatusCode = ((HttpRequestException)e.Exception).StatusCode ?? HttpStatusCode.ServiceUnavailable;                
            }
            else
            {
                // default is 0, which matches neither status checked in ClosedEventHandler. Any
                // other kind of error therefore replaces an earlier forbidden or unauthorized
                // status.
                httpResponseStatusCode = default;
            }

            logger.LogWarning("Session {SessionId} connection error message : {ErrorMessage}", userSettings.SessionId, errorMessage);
        }

        /// <summary>
        /// Get the error message to display in the log
        /// </summary>        
        protected string GetErrorMessage(Exception e)
        {
            var errorMessage = e.Message;
            // When the inner exception is a WebException, the result is that exception's Status
            // followed by its own message, replacing the outer message; for example, "Timeout"
            // followed by the inner text.
            if (e.InnerException is WebException ex)
            {
                errorMessage = $"{ex.Status} {ex.Message}";
            }
            return errorMessage;
        }

        /// <summary>
        /// Reconnect the client to the server using the "EventSource-Lite" library from launchdarkly 
        /// </summary>
        /// <see cref="https://github.com/launchdarkly/dotnet-eventsource"/>
        public void Reconnect()
        {
            logger.LogTrace("* Waiting for reconnection Mutex");
            // Held until finally, so a second Reconnect blocks until the first has started or
            // restarted the reader.
            reconnectionMutex.WaitOne();
                        
            try
            {
                // A null reader means Close ran or the last build failed, so a fresh reader is
                // built; otherwise the existing reader and its handlers are restarted.
                if (eventSourceReader == null)
                {
                    logger.LogTrace("EventSourceReader is null");
                    InitializeNewEventSourceReader();
                    logger.LogInformation("Starting new connection");
                    // StartAsync is not awaited, so Reconnect returns as soon as the start has
                    // begun. The null-conditional call covers a failed build, which leaves the
                    // field null.
                    eventSourceReader?.StartAsync();
                }
                else
                {
                    logger.LogInformation("Asking for reconnection. This can take up to 3 minutes");
                    eventSourceReader?.Restart(true);
                }
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Reconnection attempt failed: {Message}", exception.Message);
            }
            finally
            {
                ReleaseMutex(reconnectionMutex);
            }

        }

        /// <summary>
        /// Release mutex (display exception if it occurs)
        /// </summary>
        /// <param name="mutex"></param>
        private void ReleaseMutex(Mutex mutex)
        {
            // Mutex.ReleaseMutex throws when the calling thread does not own the mutex. That
            // exception is logged as a warning instead of leaving the finally blocks that call
            // this method.
            try
            {
                mutex.ReleaseMutex();
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception,"Unexpected exception while releasing mutex : {Message}", exception.Message);
            }
        }
    }
}
