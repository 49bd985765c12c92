/*
 * Win32 impersonation levels, numbered 0 to 3 from anonymous to delegation.
 */
namespace Privaro.Channels.Agent.Core
{
    public enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous = 0,
        SecurityIdentification = 1,
        SecurityImpersonation = 2,
        SecurityDelegation = 3
    }
}
