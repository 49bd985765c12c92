/*
 * Read-only view of whether the process runs interactively, plus the user name and domain.
 */
using System.Security.Principal;

namespace Privaro.Channels.Agent.Core.Helpers
{
    public interface IEnvironmentHelper
    {
        bool UserInteractive { get; }
        string UserName { get; }
        string UserDomainName { get; }
    }
}
