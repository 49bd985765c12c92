/*
 * Outcomes of a connectivity check, separating success from distinct causes such as DNS, TLS,
 * timeout and captive portal failures.
 */
namespace Privaro.Channels.Agent.Enums
{
    public enum ConnectionStatus
    {
        AuthError,         
        BackendUnhealthy,  
        Cancelled,         
        CaptivePortal,     
        Connected,
        ConnectionRefused, 
        DnsFailure,        
        Timeout,
        TlsError,          
        Unknown,
        Unreachable
    }
}
