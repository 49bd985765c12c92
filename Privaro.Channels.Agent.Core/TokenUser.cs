/*
 * Holds the user SID and its attributes as read from a token.
 */
namespace Privaro.Channels.Agent.Core
{
    public struct TokenUser
    {
        public SidAndAttributes User;
    }
}
