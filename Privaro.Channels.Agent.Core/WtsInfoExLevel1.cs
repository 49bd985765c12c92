/*
 * Level 1 session data: session id, connection state and session flags.
 */
namespace Privaro.Channels.Agent.Core
{
    public struct WtsInfoExLevel1
    {
        public uint SessionId;
        public WtsConnectStateClass SessionState;
        public int SessionFlags;
    }
}
