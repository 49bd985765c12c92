/*
 * Mirrors the Win32 service status record: service type, current state as ServiceState, accepted
 * controls, two exit codes, and the checkpoint and wait hint that report progress.
 */
using Privaro.Channels.Agent.Core.Enums;

namespace Privaro.Channels.Agent.Core
{
    public struct ServiceStatus
    {
        public int dwServiceType;
        public ServiceState dwCurrentState;
        public int dwControlsAccepted;
        public int dwWin32ExitCode;
        public int dwServiceSpecificExitCode;
        public int dwCheckPoint;
        public int dwWaitHint;
    }
}
