/*
 * Session process launcher contract where visible defaults to false, so launches stay hidden
 * unless requested.
 */
namespace Privaro.Channels.Agent.Core.Helpers
{
    public interface IApplicationLoader
    {
        bool StartProcessInSession(uint sessionId, string applicationPath, string arguments, bool visible = false);
    }
}
