/*
 * Extended WTS session record with a level number, a reserved field and level data.
 */
namespace Privaro.Channels.Agent.Core
{
    public struct WtsInfoEx
    {
        public uint Level;
        public uint Reserved;
        public WtsInfoExLevel Data;
    }
}
