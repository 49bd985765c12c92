/*
 * Starts and stops agent processes in user sessions, pairing each agent with the pipe server's
 * shutdown pipe for that session. Starting asks for the pipe first, then launches the agent
 * executable in the session, and closes the pipe again if the launch fails. Stopping sends the
 * shutdown message and waits for the process to exit, bounded by MAXEXITDELAY. A timeout or other
 * error falls back to killing the process, and every stop path ends by closing the session's pipe.
 */
using Microsoft.Extensions.Logging;
using NetCore.AutoRegisterDi;
using System.Diagnostics;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.AgentService.IPC;

namespace Privaro.Channels.AgentService.Launcher
{
    public interface IAgentLauncher
    {
        bool Enabled { get; set; }

        void StartAgent(int sessionId);

        Task StopAgentAsync(int sessionId);

        Task StopAgentsAsync(List<int> sessionIds);
    }

    [RegisterAsSingleton]
    public class AgentLauncher : IAgentLauncher
    {
        private readonly ILogger<AgentLauncher> logger;
        private readonly IApplicationLoader applicationLoader;
        private readonly IPathsHelper pathsHelper;
        private readonly IPipeServer pipeServer;
        private readonly IProcessHelper processHelper;
        public bool Enabled { get; set; }
        /// <summary>
        /// Milliseconds. It bounds both the outer timeout and each per-process wait; whichever ends
        /// first, a process still running is killed.
        /// </summary>
        private readonly int MAXEXITDELAY = 10000;

        public AgentLauncher(ILogger<AgentLauncher> logger, IApplicationLoader applicationLoader, IPathsHelper pathsHelper, IPipeServer pipeServer, IProcessHelper processHelper)
        {
            this.logger = logger;
            this.applicationLoader = applicationLoader;
            this.pathsHelper = pathsHelper;
            this.pipeServer = pipeServer;
            this.processHelper = processHelper;
            // Starts enabled, and only StartAgent reads this flag, so turning it off blocks new
            // launches while both stop methods keep working.
            this.Enabled = true;
        }


        public void StartAgent(int sessionId)
        {
            if (!this.Enabled)
            {
                this.logger.LogInformation("Unable to start an Agent, the functionnality is disabled (the Service is probably stopping)");
                return;
            }
            this.logger.LogInformation("Starting agent in session {Id}", sessionId);

            var watcher = new Stopwatch();
            watcher.Start();
            // Before starting agent, prepare pipe to receive shutdown messages
            pipeServer.AddShutdownPipe(sessionId);

            // AddShutdownPipe only queues the pipe creation on a background task, so this launch
            // waits neither for the pipe to exist nor for the agent to connect.
            var agentStarted = this.applicationLoader.StartProcessInSession((uint)sessionId, pathsHelper.AgentExecutablePath(), "");
            if (!agentStarted)
            {
                this.logger.LogError("Error, service did not succeed to launch agent in session {Id}", sessionId);
                // A failed launch still leaves the pipe listening, so it is closed here. The pipe
                // is registered before any client connects, so it is closed even then.
                this.pipeServer.ClosePipe(sessionId);
            }

            watcher.Stop();
            logger.LogInformation("Time execution for launching agent in ms: {EllapsedTime}", watcher.ElapsedMilliseconds);
        }

        public async Task StopAgentAsync(int sessionId)
        {
            try
            {
                // Any failure leads to a kill attempt in the catch below, including a
                // TimeoutException from WithTimeout or from the per-process wait.
                await WithTimeout(AskAgentToStopAsync(sessionId), TimeSpan.FromMilliseconds(MAXEXITDELAY));
            }
            catch (Exception ex)
            {
                this.logger.LogInformation("Exception Occured while trying to stop agent for session {sessionId}. Attempt to kill it: {message}", sessionId, ex.Message);
                KillProcess(sessionId);
            }
            finally
            {
                pipeServer.ClosePipe(sessionId);
            }
        }

        public async Task StopAgentsAsync(List<int> sessionIds)
        {
            try
            {
                // All shutdown requests start at once, one task per session, so the sessions share
                // a single MAXEXITDELAY window instead of adding up; with three sessions the call
                // still waits about 10 seconds at most before killing.
                var exitTasks = new List<Task>();
                sessionIds.ForEach(sessionId =>
                {
                    exitTasks.Add(AskAgentToStopAsync(sessionId));
                });
                await WithTimeout(Task.WhenAll(exitTasks), TimeSpan.FromMilliseconds(MAXEXITDELAY));
            }
            catch (Exception ex)
            {
                // One slow or failing session sends every listed session down this branch;
                // KillProcess only logs a session whose process lookup finds nothing.
                this.logger.LogInformation(ex, "An error occurred: killing every Agent");
                sessionIds.ForEach(sessionId => KillProcess(sessionId));
            }
            finally
            {
                sessionIds.ForEach(sessionId => pipeServer.ClosePipe(sessionId));
            }
        }

        /// <summary>
        /// Only ArgumentException is caught here, so any other exception from the lookup or from
        /// Kill reaches the caller.
        /// </summary>
        private void KillProcess(int sessionId)
        {
            var processId = this.processHelper.GetProcessId(sessionId);
            if (!processId.HasValue)
            {
                this.logger.LogDebug("Agent not running for {SessionId}: No process found", sessionId);
                return;
            }
            try
            {
                var process = this.processHelper.GetById(processId.Value);
                if (process != null)
                {
                    this.logger.LogDebug("Killing Agent for session {sessionId}: {processId}", sessionId, processId);
                    process.Kill();
                }
            }
            catch (ArgumentException ex)
            {
                this.logger.LogInformation("An error occurred while trying to kill agent in Session {sessionId}: {message}", sessionId, ex.Message);
            }
        }

        /// <summary>
        /// Completes without error when the session has no agent process, so stopping a session
        /// that has no agent counts as a clean exit. SendStopMessage only logs when the pipe is
        /// missing or unconnected, and in that case the wait below simply runs out.
        /// </summary>
        protected async Task AskAgentToStopAsync(int sessionId)
        {
            var processId = this.processHelper.GetProcessId(sessionId);
            if (!processId.HasValue)
            {
                this.logger.LogDebug("Could not stop Agent for session {SessionId}: No process found", sessionId);
                return;
            }

            var process = this.processHelper.GetById(processId.Value);
            if (process != null)
            {
                this.logger.LogDebug("Send SHUTDOWN message for session {sessionId}: {processId}", sessionId, processId);
                pipeServer.SendStopMessage(sessionId);

                // The overload called here takes the delay as milliseconds; a process still running
                // after it throws, so the caller kills it.
                if (!await process.WaitForExitAsync(MAXEXITDELAY))
                {
                    throw new TimeoutException($"Agent in session {sessionId} did not exit");
                }
                this.logger.LogDebug("Send SHUTDOWN message for session {sessionId}: {processId}", sessionId, processId);

            }
            else
            {
                this.logger.LogDebug("Process Id for Agent in session {SessionId} did not return any process", sessionId);
            }
        }

        /// <summary>
        /// If the delay finishes first, a TimeoutException is thrown and the task is left running
        /// rather than cancelled; otherwise awaiting the task either returns normally or rethrows
        /// the task's own exception.
        /// </summary>
        async Task WithTimeout(Task task, TimeSpan timeout)
        {
            Task delayTask = Task.Delay(timeout);
            if (delayTask == await Task.WhenAny(task, delayTask))
                throw new TimeoutException();
            await task;
        }
    }
}
