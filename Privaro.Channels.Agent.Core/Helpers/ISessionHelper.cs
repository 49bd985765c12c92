/*
 * Reports the active session id, the user's name, domain, principal name and time zone, and the
 * list of active sessions.
 */
using System.Collections.Generic;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.Agent.Core.Helpers
{
    public interface ISessionHelper
    {
        int GetActiveSessionId();
        string GetUserName();
        string GetDomainName();
        string GetUserPrincipalName();
        string GetTimeZone();
        List<SessionInfo> GetActiveSessionsList();
    }
}
