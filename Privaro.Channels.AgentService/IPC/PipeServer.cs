using Microsoft.Extensions.Logging;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Privaro.Channels.Agent.Core.Enums;

namespace Privaro.Channels.AgentService.IPC
{
    public interface IPipeServer
    {
        /// <summary>
        /// Open a new pipe to receive shutdown message for agent.
        /// This function will not return anything until the pipe is connected to the agent to which it is destined.
        /// </summary>
        /// <param name="sessionId"></param>
        void AddShutdownPipe(int sessionId);

        void ClosePipe(int sessionId);

        /// <summary>
        /// Send a stop message to the child agent
        /// </summary>
        /// <param name="sessionId"></param>
        void SendStopMessage(int sessionId);
    }

    public class PipeServer : IPipeServer
    {
        private readonly ILogger<PipeServer> logger;
        /// <summary>
        /// Filled in by background tasks and read by callers, hence concurrent. A second pipe for the
        /// same session throws in Add, which is caught and logged below.
        /// </summary>
        private readonly IDictionary<int, PipeStream> pipes = new System.Collections.Concurrent.ConcurrentDictionary<int, PipeStream>();

        public PipeServer(ILogger<PipeServer> logger)
        {
            this.logger = logger;
        }

        public void AddShutdownPipe(int sessionId)
        {
            // Create the pipe asynchronously
            Task.Run(async () =>
            {
                await StartNewPipe(sessionId);
            });
        }

        private async Task StartNewPipe(int sessionId)
        {
            try
            {
                logger.LogDebug("Starting new pipe {pipename} for session {sessionId}", Ipc.PIPEPREFIX + sessionId.ToString(), sessionId);

                PipeSecurity pipeSecurity = new PipeSecurity();
                // Any authenticated user gets read and write access, so the agent can connect
                // whatever account its session runs under.
                pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));

                // The pipe is out only and allows a single instance, so opening a second pipe with
                // the same session name fails until the first one is closed.
                var pipeStream = NamedPipeServerStreamAcl.Create(Ipc.PIPEPREFIX + sessionId.ToString(), PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, pipeSecurity);

                // The pipe is registered before a client connects, so ClosePipe also closes a pipe
                // whose agent never connected; SendStopMessage writes only to a connected one.
                pipes.Add(sessionId, pipeStream);
                logger.LogDebug("Waiting for client connection (session {sessionId})", sessionId);
                await pipeStream.WaitForConnectionAsync();

                logger.LogDebug("Pipe for session {sessionId} was registered", sessionId);

            }
            catch (Exception ex)
            {
                logger.LogWarning("Error while opening pipe for session {sessionId} : {message}", sessionId, ex);
            }
        }

        public void SendStopMessage(int sessionId)
        {
            if (pipes.TryGetValue(sessionId, out var pipe) && pipe.IsConnected)
            {
                // Disposing the writer also disposes the pipe, but the pipe stays in the
                // dictionary until ClosePipe removes it.
                using (StreamWriter sw = new StreamWriter(pipe))
                {
                    sw.WriteLine(Ipc.SHUTDOWNMESSAGE);
                    sw.Flush();
                }
                logger.LogDebug("SHUTDOWN message sent for session {sessionId}", sessionId);
            }
            else
            {
                logger.LogDebug("Could not send SHUTDOWN message to Agent in session {sessionId} as it was not registered", sessionId);
            }
        }

        public void ClosePipe(int sessionId)
        {
            if (pipes.TryGetValue(sessionId, out var pipe))
            {
                pipe.Close();
                pipes.Remove(sessionId);
                logger.LogDebug("Pipe for session {sessionId} was closed and disposed", sessionId);
            }
            else
            {
                logger.LogDebug("Could not close Pipe for session {sessionId} as it is not registered", sessionId);
            }
        }
    }
}
