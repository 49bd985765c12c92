/*
 * Receives the handles and ids of a created process and its first thread.
 */
using System;

namespace Privaro.Channels.Agent.Core
{
    public struct ProcessInformation
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }
}
