/*
 * Service states whose values match the native Win32 service status codes, so a state number read
 * from Windows converts directly.
 */
namespace Privaro.Channels.Agent.Core.Enums
{
    // https://learn.microsoft.com/en-us/windows/win32/api/winsvc/ns-winsvc-service_status
    public enum ServiceState
    {
        SERVICE_STOPPED = 0x00000001,
        SERVICE_START_PENDING = 0x00000002,
        SERVICE_STOP_PENDING = 0x00000003,
        SERVICE_RUNNING = 0x00000004,
        SERVICE_CONTINUE_PENDING = 0x00000005,
        SERVICE_PAUSE_PENDING = 0x00000006,
        SERVICE_PAUSED = 0x00000007,
    }
}
