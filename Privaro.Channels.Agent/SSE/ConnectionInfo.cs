/*
 * Holds one process-wide connection identifier that any code can read or replace.
 */
namespace Privaro.Channels.Agent.SSE;

public static class ConnectionInfo
{
    public static Guid ConnectionId { get; set; }
}
