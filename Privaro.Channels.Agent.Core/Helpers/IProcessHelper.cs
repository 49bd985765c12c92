/*
 * Process lookups by session: list a session's processes, test whether a Channels process runs
 * there, get its id as a nullable int, and wrap a process by id.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.Agent.Core.Helpers
{
    public interface IProcessHelper
    {
        List<Process> GetSessionProcesses(int sessionId);

        bool ChannelsProcessExistInSession(int activeSessionId);

        int? GetProcessId(int activeSessionId);

        IChannelsProcess GetById(int processId);
    }
}
