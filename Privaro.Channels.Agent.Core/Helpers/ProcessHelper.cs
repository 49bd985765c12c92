/*
 * Lists the processes of a Windows session and looks for the agent among them, matching
 * "ChannelsAgent" after trimming and ignoring case; GetById wraps a live process in
 * ChannelsProcess.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.Agent.Core.Helpers
{
    public class ProcessHelper : IProcessHelper
    {
        private readonly string processAgentName = "ChannelsAgent";

        public List<Process> GetSessionProcesses(int sessionId)
        {
            // Takes a snapshot of every process on the machine and keeps those whose SessionId
            // matches; a later call may give a different list.
            return Process.GetProcesses().Where(p => p.SessionId == sessionId).ToList();
        }

        public bool ChannelsProcessExistInSession(int activeSessionId)
        {
            var sessionProcess = GetSessionProcesses(activeSessionId);
            // ProcessName carries no ".exe", so the plain name is compared.
            return sessionProcess.Any(process => string.Equals(process.ProcessName.Trim(), processAgentName.Trim(), System.StringComparison.OrdinalIgnoreCase));
        }

        public int? GetProcessId(int activeSessionId)
        {
            var result = GetSessionProcesses(activeSessionId);
            // Returns the Id of the first match in the list, or null when no agent process runs in
            // that session.
            return result.Find(process => string.Equals(process.ProcessName.Trim(), processAgentName.Trim(), System.StringComparison.OrdinalIgnoreCase))?.Id;
        }

        public IChannelsProcess GetById(int processId)
        {
            // GetProcessById throws ArgumentException for an unknown or exited id; that gives null.
            Process process;
            try
            {
                process = Process.GetProcessById(processId);
            }
            catch (System.ArgumentException)
            {
                return null;
            }
            if (process == null)
            {
                return null;
            }
            return new ChannelsProcess(process);
        }
    }
}
