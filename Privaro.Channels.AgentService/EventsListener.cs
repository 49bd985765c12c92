/*
 * Runs the host as a Windows service that also reacts to session changes. It starts the agent in a
 * session when that session is unlocked. It stops the agent when the session is locked, logged off
 * or remotely disconnected. A lock-guarded set of session ids keeps each unlock from being handled
 * twice until the session is locked or disconnected again.
 */
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.ServiceProcess;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.AgentService.Launcher;

namespace Privaro.Channels.AgentService;

/// <summary>
/// Allows the service to listen for session changes.
/// </summary>
public class EventsListener : WindowsServiceLifetime
{
  private readonly ILogger<EventsListener> logger;
  private readonly IAgentLauncher agentLauncher;
  private readonly IProcessHelper processes;

  /// <summary>
  /// Ids of sessions whose unlock has been handled. Example: session 2 unlocks and is added, and a
  /// second unlock of 2 is skipped. A lock of 2 then removes it, so the next unlock checks for the
  /// agent again.
  /// </summary>
  private readonly HashSet<int> processedSessions = [];

  public EventsListener(
    Microsoft.Extensions.Hosting.IHostEnvironment environment,
    Microsoft.Extensions.Hosting.IHostApplicationLifetime applicationLifetime,
    ILoggerFactory loggerFactory,
    IOptions<Microsoft.Extensions.Hosting.HostOptions> optionsAccessor,
    IAgentLauncher agentLauncher,
    IProcessHelper processes,
    ILogger<EventsListener> logger) : base(environment, applicationLifetime, loggerFactory, optionsAccessor)
  {
    // Without this, the service control manager does not deliver session change events and
    // OnSessionChange is never called.
    CanHandleSessionChangeEvent = true;
    ServiceName = "ChannelsAgentService";
    this.logger = logger;
    this.agentLauncher = agentLauncher;
    this.processes = processes;
  }

  protected override void OnSessionChange(SessionChangeDescription changeDescription)
  {
    base.OnSessionChange(changeDescription);
    var id = changeDescription.SessionId;
    var reason = changeDescription.Reason;
    logger.LogDebug("********************************************************");
    logger.LogDebug("Session change, SessionId {Id}, Reason: {Reason}", id, reason);
    logger.LogDebug("********************************************************");

    if (IsUnlocking(reason))
    {
      lock (processedSessions)
      {

        if (processedSessions.Contains(id))
        {
          logger.LogDebug("Session change already processed for session {Id}", id);
          return;
        }
        processedSessions.Add(id);
      }

      // The process check runs outside the lock, but the id is already recorded, so a concurrent
      // unlock of the same session returns early instead of launching a second agent.
      if (!processes.ChannelsProcessExistInSession(id))
      {
        logger.LogDebug("Launching agent after session change in session {Id}", id);
        agentLauncher.StartAgent(id);
      }
    }
    else if (IsDisconnecting(reason))
    {
      // Removed under the lock that the unlock path uses. The next unlock of this session will
      // then be handled again.
      lock (processedSessions)
      {
        processedSessions.Remove(id);
      }
      // The stop request is made only when a process id is found for the session.
      if (processes.GetProcessId(id) != null)
      {
        agentLauncher.StopAgentAsync(id);
      }
    }
  }

  private bool IsUnlocking(SessionChangeReason reason)
  {
    return reason == SessionChangeReason.SessionUnlock;
  }
  private bool IsDisconnecting(SessionChangeReason reason)
  {
    switch (reason)
    {
      case SessionChangeReason.RemoteDisconnect:
      case SessionChangeReason.SessionLogoff:
      // A lock counts as a disconnect here, so locking a session stops its agent and clears its
      // id.
      case SessionChangeReason.SessionLock:
        return true;
    }
    return false;
  }
}
