/*
 * Type selector for WTS session queries; only session info level 1 is defined.
 */
namespace Privaro.Channels.Agent.Core
{
    public enum WtsTypeClass
    {
        WTSTypeSessionInfoLevel1 = 1
    }
}
