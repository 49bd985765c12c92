/*
 * Contract for starting an executable with arguments in a given session, shown or hidden,
 * reporting success.
 */
using Microsoft.Extensions.Logging;

namespace Privaro.Channels.Agent.Core.Helpers.Compat
{
    public interface IApplicationLoaderWin32
    {
        bool StartProcessInSession(uint sessionId, string applicationPath, string arguments, bool visible);
    }
}
