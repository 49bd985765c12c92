/*
 * Runs the agent for one user session, from start-up until its token is cancelled. RunAsync first
 * copies session and configuration data into the shared user settings, which ConnectAsync later
 * reads. It then starts a shutdown listener on a pipe, hooks toast-notification clicks, flushes
 * offline logs, connects the SSE connection, and waits. Stop cancels the agent's own token source.
 * Program passes that token into RunAsync, so calling Stop from the pipe listener or at process
 * exit ends the wait, and the SSE connection is closed on the way out.
 */
using Microsoft.Extensions.Logging;
using System.Reflection;
using Privaro.Channels.Agent.Compat;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Agent.Core.Models;
using Privaro.Channels.Agent.Core.Settings;
using Privaro.Channels.Agent.Helpers;
using Privaro.Channels.Agent.IPC;
using Privaro.Channels.Agent.Network;
using Privaro.Channels.Agent.Provider;
using Privaro.Channels.Agent.SSE;
using Privaro.Channels.Business.Enums;

namespace Privaro.Channels.Agent;

public class ChannelsAgent
{
    private readonly ISessionHelper session;
    private readonly IChannelsConfiguration configuration;
    private readonly IUserSettings userSettings;
    private readonly ILogger<ChannelsAgent> logger;
    private readonly ISseConnection sseConnection;
    private readonly INetworkChangeHandler networkChangeHandler;
    private readonly IPipeClient pipeClient;
    private readonly IRessourceHelper ressourceHelper;
    private readonly IHttpRequestHelper httpRequestHelper;
    private readonly INotificationHelper notificationHelper;
    private readonly ILoggerHelper loggerHelper;
    /// <summary>
    /// Created per agent and cancelled by Stop. Its Token is what both RunAsync's wait and the pipe
    /// listener observe.
    /// </summary>
    private readonly CancellationTokenSource cancellationTokenSource;

    public CancellationToken Token => cancellationTokenSource.Token;

    public ChannelsAgent(ISessionHelper session, IChannelsConfiguration configuration, IUserSettings userSettings, 
        ILogger<ChannelsAgent> logger, ISseConnection sseConnection, INetworkChangeHandler networkChangeHandler, 
        IPipeClient pipeClient, IRessourceHelper ressourceHelper, IHttpRequestHelper httpRequestHelper, INotificationHelper notificationHelper, ILoggerHelper loggerHelper)
    {
        this.session = session;
        this.configuration = configuration;
        this.userSettings = userSettings;
        this.logger = logger;
        this.sseConnection = sseConnection;
        this.networkChangeHandler = networkChangeHandler;
        this.pipeClient = pipeClient;
        this.ressourceHelper = ressourceHelper;
        this.httpRequestHelper = httpRequestHelper;
        this.notificationHelper = notificationHelper;
        this.loggerHelper = loggerHelper;
        cancellationTokenSource = new CancellationTokenSource();
    }

    public async Task RunAsync(CancellationToken token)
    {
        logger.LogInformation("---------------------- Start Channels Agent ------------------------");

        // Must run before ConnectAsync, which refuses to connect unless the SessionId stored here
        // is above zero.
        InitializeUserSettings();
        InitializeShutdownPipe();
        InitializeNotificationCallback();

        await loggerHelper.ProcessOfflineLogsAsync();

        logger.LogInformation("Connecting ...");

        try
        {
            // If the session id was not positive, this returns after only logging an error. The
            // agent then still waits below until it is cancelled.
            await ConnectAsync(token);

            logger.LogTrace("** FirstConnection ended");

            // Parks the run until the token is cancelled. Cancellation surfaces as
            // OperationCanceledException, caught below as a normal shutdown.
            await Task.Delay(Timeout.Infinite, token);
        }
        catch (OperationCanceledException)
        {
            logger.LogInformation("Cancellation detected, app is shutting down ...");
        }
        finally
        {
            // Runs on cancellation and on any other exception. A non-cancellation exception still
            // propagates after the connection is closed.
            sseConnection.Close();
        }

        logger.LogInformation("----------------------- End Channels Agent -------------------------");
    }

    private void InitializeShutdownPipe()
    {
        var sessionId = session.GetActiveSessionId();
        // Only a positive session id starts the listener. The task is fire-and-forget and gets
        // Stop as its callback plus the agent token.
        if (sessionId > 0)
        {
            // Listen for shutdown
            _ = Task.Run(async () => await pipeClient.ListenForShutdown(sessionId, Stop, Token));
        }
        else
        {
            logger.LogWarning("Could not retreive sessionId, therefore agent won't be shutdown through pipe communication");
        }
    }

    private void InitializeUserSettings()
    {
        userSettings.SessionId = session.GetActiveSessionId();
        // Domain, user and principal names are stored lowercase. The principal name may be null,
        // and then it stays null.
        userSettings.DomainName = session.GetDomainName().ToLower();
        userSettings.UserName = session.GetUserName().ToLower();
        userSettings.UserPrincipalName = session.GetUserPrincipalName()?.ToLower();
        userSettings.CompanyIdentifier = configuration.CompanyIdentifier;
        // Null when the executing assembly carries no version.
        userSettings.Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
        userSettings.TimeZone = session.GetTimeZone();

        logger.LogInformation("Domain name: " + userSettings.DomainName);
        logger.LogInformation("User name: " + userSettings.UserName);
        logger.LogInformation("User principal name: " + userSettings.UserPrincipalName);
        logger.LogInformation("Company name: " + userSettings.CompanyIdentifier);
        logger.LogInformation("Version: " + userSettings.Version);
    }

    public async Task ConnectAsync(CancellationToken token)
    {
        // Network handlers are registered only when a valid session exists, in the same branch as
        // the connection attempt.
        if (userSettings.SessionId > 0)
        {
            networkChangeHandler.RegisterNetworkEventHandlers();

            var tcs = new TaskCompletionSource<bool>();
            // Cancelling the token cancels tcs. If the token is already cancelled, the callback
            // runs at once. The registration is disposed when the method returns.
            using var ctr = token.Register(() => tcs.TrySetCanceled());

            // The SSE connect call takes no token, so it is raced against tcs to let cancellation
            // end the wait early.
            var completedTask = await Task.WhenAny(sseConnection.ConnectAsync(), tcs.Task);
            if (completedTask == tcs.Task)
            {
                throw new OperationCanceledException(token);
            }

            // Awaiting the finished connect task rethrows any exception it ended with.
            await completedTask;
        }
        else
        {
            logger.LogError("SessionId <= 0");
        }
    }

    public void Stop()
    {
        logger.LogInformation("Stopping agent via token cancellation");
        cancellationTokenSource.Cancel();
    }

    private void InitializeNotificationCallback()
    {
        logger.LogDebug("AddAck");
        logger.LogDebug("Succeed to send acknowledgment");

        // Attaches a handler to a static event, so each call adds one more handler. RunAsync calls
        // this once.
        Microsoft.Toolkit.Uwp.Notifications.ToastNotificationManagerCompat.OnActivated += toastArgs =>
        {
            logger.LogDebug("ToastNotificationManagerCompat.OnActivated: {arguments}", toastArgs.Argument.ToString());

            var url = notificationHelper.GetUrlFromArgument(toastArgs.Argument.ToString());
            
            if (!string.IsNullOrEmpty(url))
            {
                // Only absolute, well-formed http or https URLs are opened. A mailto: or file:
                // value, for example, is logged as not well formed and nothing is launched.
                if (Uri.IsWellFormedUriString(url, UriKind.Absolute)
                    && Uri.TryCreate(url, UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    logger.LogInformation("Notification clicked: Opening url '{url}'", url);

                    // Shell execution hands the normalized AbsoluteUri to the system's default
                    // handler for that scheme.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal });
                }
                else
                {
                    logger.LogWarning("The url {url} is not well formed.", url);
                }
            }
            else
            {
                logger.LogDebug("No url to open");
            }

            // A plain substring test on the raw argument text. It matches only the exact text
            // "HAS_READ_ACK":true with no space before true.
            if (toastArgs.Argument.ToString()?.Contains("\"HAS_READ_ACK\":true") == true)
            {
                var message = notificationHelper.GetMessageFromArgument(toastArgs.Argument.ToString());
                // Fire-and-forget: the click handler does not wait for the acknowledgement post or
                // its response.
                _ = PostReadAckNotificationAsync(message);
            }
        };
    }

    // Send Post Ack
    private async Task<HttpResponseMessage> PostReadAckNotificationAsync(IMessage message)
    {
        // Posts the message to the READ acknowledgement URL supplied by the resource helper.
        return await httpRequestHelper.PostAckAsync(message, ressourceHelper.GetAckNotificationsMessagesUrl(AckMessageType.READ));
    }
}
