/*
 * Lock status, with Unknown as the zero default, then Locked and Unlocked.
 */
namespace Privaro.Channels.Agent.Core
{
    public enum LockState
    {
        Unknown = 0,
        Locked = 1,
        Unlocked = 2
    }
}
