/*
 * Connects as a reader to a local named pipe whose name is a shared prefix plus the session id,
 * and calls a callback each time the shutdown line arrives. ListenForShutdown checks the arguments
 * first. InitiateListening then opens and connects the pipe, and WaitForMessage reads it line by
 * line until the server closes its end or the token is cancelled. Failures to connect or read,
 * including cancellation of a pending read, are logged as warnings rather than thrown. Only
 * invalid arguments reach the caller as exceptions.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Privaro.Channels.Agent.Core.Enums;

namespace Privaro.Channels.Agent.IPC
{

    public class PipeClient : IPipeClient
    {
        public delegate void ShutdownCallback();  // delegate for the shutdown callback

        private readonly ILogger<PipeClient> logger; // logger

        public PipeClient(ILogger<PipeClient> logger)
        {
            this.logger = logger;
        }

        public async Task ListenForShutdown(int sessionId, ShutdownCallback shutdownCallback, CancellationToken token)
        {
            // Runs outside the try, so a zero or negative session id or a null callback throws
            // ArgumentException to the caller instead of being logged.
            ValidateParameters(sessionId, shutdownCallback);
            logger.LogInformation("Initiating listening for shutdown through pipe: {pipename}", Ipc.PIPEPREFIX + sessionId);
            try
            {
                await InitiateListening(sessionId, shutdownCallback, token);
            }
            catch (Exception e)
            {
                logger.LogWarning($"Failed to listen {e.Message} :: {e}");
            }
        }

        private async Task InitiateListening(int sessionId, ShutdownCallback shutdownCallback, CancellationToken token)
        {
            // "." is the local machine and PipeDirection.In makes this side read-only; the using
            // closes the pipe when listening ends for any reason.
            using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", Ipc.PIPEPREFIX + sessionId, PipeDirection.In))
            {
                // Synchronous, so the calling thread blocks for up to five seconds while no server
                // is listening on the pipe.
                ConnectClient(pipeClient);
                logger.LogInformation("Connection to pipe success, waiting for shutdown signal...");
                await WaitForMessage(pipeClient, shutdownCallback, token);
            }
        }

        private void ValidateParameters(int sessionId, ShutdownCallback shutdownCallback)
        {
            if (shutdownCallback == null || sessionId <= 0)
            {
                throw new ArgumentException($"Invalid parameters for shutdown listening initiation: " +
                    $"sessionId {sessionId}, shutdownCallback not null ({shutdownCallback == null})");
            }
        }

        private async Task WaitForMessage(NamedPipeClientStream pipeClient, ShutdownCallback shutdownCallback, CancellationToken token)
        {
            using (StreamReader reader = new StreamReader(pipeClient))
            {
                // The token also cancels a pending ReadLineAsync, so listening ends without waiting
                // for a line or for the pipe to close.
                while (!token.IsCancellationRequested)
                {
                    string? line = await reader.ReadLineAsync(token);
                    // A null line means the server closed its end of the pipe, which ends the
                    // loop.
                    if (line == null)
                    {
                        break;
                    }
                    // Any other line is ignored and reading continues, so the callback runs again
                    // each time the shutdown line is sent.
                    if (line != null && line == Ipc.SHUTDOWNMESSAGE)
                    {
                        logger.LogInformation("Received shutdown signal.");
                        shutdownCallback.Invoke();
                    }
                }
            }
        }


        private void ConnectClient(NamedPipeClientStream pipeClient)
        {
            try
            {
                // Waits at most 5000 ms; a timeout or I/O failure is logged and rethrown so that
                // ListenForShutdown turns it into a warning.
                pipeClient.Connect(5000);
            }
            catch (Exception e)
            {
                logger.LogInformation($"Failed to connect {e}");
                throw;
            }
        }
    }
}
