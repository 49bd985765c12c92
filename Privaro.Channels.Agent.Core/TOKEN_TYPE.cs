/*
 * Win32 token kinds; ApplicationLoaderWin32 duplicates tokens as TokenPrimary to launch processes.
 */
namespace Privaro.Channels.Agent.Core
{
    public enum TOKEN_TYPE
    {
        TokenPrimary = 1,
        TokenImpersonation = 2
    }
}
