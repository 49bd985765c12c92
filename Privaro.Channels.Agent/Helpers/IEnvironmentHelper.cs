/*
 * Reports whether the session is interactive, plus the current user's name and domain.
 */
namespace Privaro.Channels.Agent.Helpers
{
    public interface IEnvironmentHelper
    {        
        public bool UserInteractive { get; }

        public string UserName { get; }

        public string UserDomainName { get; }
        
    }
}
