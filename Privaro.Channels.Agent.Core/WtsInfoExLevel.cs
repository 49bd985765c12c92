/*
 * Container for extended session data that holds only the level 1 layout.
 */
namespace Privaro.Channels.Agent.Core
{
    public struct WtsInfoExLevel
    {
        public WtsInfoExLevel1 WTSInfoExLevel1;
    }
}
