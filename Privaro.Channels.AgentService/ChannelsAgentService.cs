using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using Privaro.Channels.Agent.Configuration;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Agent.Core.Models;
using Privaro.Channels.AgentService.Launcher;
using System.Text;

namespace Privaro.Channels.AgentService;

/// <summary>
/// The main service
/// </summary>
public class ChannelsAgentService : BackgroundService, IChannelsAgentService
{
  /// <summary>
  /// Delay to wait between 2 watchdog execution
  /// </summary>
  private readonly TimeSpan waitDelay = TimeSpan.FromMinutes(1);

  /// <summary>
  /// Delay to wait between 2 purges
  /// </summary>
  private readonly TimeSpan delayBetweenPurges = TimeSpan.FromDays(1);

  private readonly ILogger<ChannelsAgentService> logger;
  private readonly ISessionHelper sessions;
  private readonly ISharedFileHelper sharedFileHelper;
  private readonly IPathsHelper pathsHelper;
  private readonly IProcessHelper processes;
  private readonly IAgentLauncher agentLauncher;
  private readonly IJsonHelper jsonHelper;
  private readonly ISecurityHelper securityHelper;

  public ChannelsAgentService(ILogger<ChannelsAgentService> logger,
                              ISessionHelper sessions,
                              ISharedFileHelper sharedFileHelper,
                              IPathsHelper pathsHelper,
                              IProcessHelper processes,
                              IAgentLauncher agentLauncher,
                              IJsonHelper jsonHelper,
                              ISecurityHelper securityHelper)
  {
    this.logger = logger;
    this.sessions = sessions;
    this.sharedFileHelper = sharedFileHelper;
    this.pathsHelper = pathsHelper;
    this.processes = processes;
    this.agentLauncher = agentLauncher;
    this.jsonHelper = jsonHelper;
    this.securityHelper = securityHelper;
  }

  /// <summary>
  /// Method called when the service is started.
  /// </summary>
  /// <param name="cancellationToken"></param>
  /// <returns></returns>
  public override Task StartAsync(CancellationToken cancellationToken)
  {
    logger.LogDebug("Channels Agent Service started at: {Time}", DateTimeOffset.Now);
    return (base.StartAsync(cancellationToken));
  }

  /// <summary>
  /// Main execution method of the service
  /// </summary>
  /// <param name="stoppingToken"></param>
  /// <returns></returns>
  protected override async Task ExecuteAsync(CancellationToken stoppingToken)
  {
    // Starts at the default value so the first loop pass always purges, because now minus year 1
    // is far more than one day.
    DateTimeOffset dateOfLastPurge = default;

    while (!stoppingToken.IsCancellationRequested)
    {
      var now = DateTimeOffset.Now;
      var elapsedTimeSinceLastPurge = now - dateOfLastPurge;
      // The check is strictly greater-than, and it runs only once per loop pass, so purges happen
      // about every 24 hours plus up to one watchdog delay.
      if (elapsedTimeSinceLastPurge > delayBetweenPurges)
      {
        logger.LogInformation("* Begin Purge ressources folders");
        sharedFileHelper.DeleteOldFiles(pathsHelper.ImagesFolderPath(), "Images");
        sharedFileHelper.DeleteOldFiles(pathsHelper.XmlFolderPath(), "XML");
        logger.LogInformation("* End Purge ressources folders");
        // Set to the start time of this pass, not to the time the purge ended, so the time spent
        // purging does not push the next purge later.
        dateOfLastPurge = now;
      }
      logger.LogDebug("Service is running at: {Time}", now);

      // Check if appsettings json file is presents
      if (!pathsHelper.AppSettingsFileExists())
      {
        logger.LogCritical("Agents will not be started, the appsettings.json file can't be found: {AppsettingsFile}", pathsHelper.AppSettingsPath());
      }
      else
      {
        // Settings are read again on every pass, so a changed secret key or appsettings.json takes
        // effect within one waitDelay without restarting the service.
        var settings = jsonHelper.ReadJsonFile<AppSettings>(pathsHelper.AppSettingsPath());
        if (SecretKeyIsValid(settings.SecretKey))
        {
          // Runs only when the file exists and the key decrypts. Otherwise the loop keeps going
          // and checks again on the next pass.
          Watchdog(sessions.GetActiveSessionsList());
        }
        else
        {
          logger.LogCritical("Agents will not be started, the secret key format is incorrect");
        }
      }

      // Cancellation makes this delay throw TaskCanceledException, so when the service stops the
      // END log lines below may never be written.
      await Task.Delay(waitDelay, stoppingToken);
    }

    logger.LogDebug("****************");
    logger.LogDebug("* END Watchdog *");
    logger.LogDebug("****************");
  }
  
  /// <summary>
  /// Check if the agent is running in each active session and start it if it is not
  /// </summary>
  public void Watchdog(List<SessionInfo> activeSessions)
  {
    // Check if the agent is running in each session and start it if it is not
    var timer = new Stopwatch();
    timer.Start();
    logger.LogDebug("***********************");
    logger.LogDebug("* Watchdog is running *");
    logger.LogDebug("***********************");
    var idOpenSessions = activeSessions.Select(activeSession => activeSession.Id);
    // Sessions are handled one after another. StartAgent returns once the launch call is made and
    // only logs a failure, so a failed start does not stop the other sessions from being checked.
    foreach (var sessionId in idOpenSessions)
    {
      if (!processes.ChannelsProcessExistInSession(sessionId))
      {
        logger.LogTrace("Channels agent not found in session {Id}", sessionId);
        agentLauncher.StartAgent(sessionId);
      }
      else
      {
        logger.LogTrace("Channels agent found in session {Id}", sessionId);
      }
    }
    timer.Stop();
    logger.LogDebug("Time execution of watchdog in ms: {EllapsedTime}", timer.ElapsedMilliseconds);
  }

  /// <summary>
  /// Simple override of the stop process with a call to the agent launcher to stop the agents of all active sessions
  /// </summary>
  /// <param name="cancellationToken"></param>
  /// <returns></returns>
  public override async Task StopAsync(CancellationToken cancellationToken)
  {
    Stopwatch stopWatch = new();
    stopWatch.Start();
    var agentsStopped = 0;
    logger.LogDebug("Channels Agent Service Stopping : {Time}", DateTimeOffset.Now);
    // Turned off before the agents are stopped, presumably so the launcher will not start new
    // agents while shutdown is running.
    agentLauncher.Enabled = false;
    var idOpenSessions = sessions.GetActiveSessionsList().Select(activeSession => activeSession.Id).ToList();
    await agentLauncher.StopAgentsAsync(idOpenSessions);
    stopWatch.Stop();
    logger.LogDebug("Channels Agent Service Stopped at: {Time}", DateTimeOffset.Now);
    // agentsStopped is never incremented, so this log line always reports 0 agents.
    logger.LogDebug("Time execution in ms: {EllapsedTime} for {Int} agents", stopWatch.ElapsedMilliseconds, agentsStopped);
    await base.StopAsync(cancellationToken);
  }

  private bool SecretKeyIsValid(string secretKey)
  {
    var retour = false;
    // A null, empty or whitespace key is rejected before anything tries to decrypt it.
    if (string.IsNullOrWhiteSpace(secretKey))
    {
      logger.LogCritical("Secret key to uncrypt is null or empty");
      return (false);
    }

    try
    {
      // The key is decrypted only to test whether it can be. The result is thrown away, and any
      // exception from it counts as an invalid key.
      securityHelper.DecryptSecretKey(Encoding.ASCII.GetBytes(secretKey));
      retour = true;
    }
    catch
    {
      logger.LogCritical("Impossible to decrypt the secret key");
      return (retour);
    }
    return (retour);
  }
}
