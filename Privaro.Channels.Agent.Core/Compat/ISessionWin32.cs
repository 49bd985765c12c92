/*
 * Contract for Windows session queries: the active session id, per-session info strings, the user
 * principal name and the list of active sessions.
 */
using System.Collections.Generic;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.Agent.Core.Compat
{
    public interface ISessionWin32
    {
        int GetActiveSessionId();
        string GetInformation(int sessionId, WTS_INFO_CLASS requestedInfo);
        string GetUserPrincipalName();
        List<SessionInfo> GetActiveSessionsList();
    }
}
