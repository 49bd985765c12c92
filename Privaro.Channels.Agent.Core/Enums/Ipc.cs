namespace Privaro.Channels.Agent.Core.Enums
{
    /// <summary>
    /// Shared by the service's pipe server and the agent's pipe client: the pipe of a session is
    /// PIPEPREFIX followed by the session id, and SHUTDOWNMESSAGE is the line that stops the agent.
    /// </summary>
    public static class Ipc
    {
        public const string PIPEPREFIX = "ChannelsAgentPipe_";
        public const string SHUTDOWNMESSAGE = "SHUTDOWN";
    }
}
