namespace Privaro.Channels.Agent.Core.Helpers
{
    /// <summary>
    /// Each property reads System.Environment on every access; nothing is captured at construction.
    /// </summary>
    public class EnvironmentHelper : IEnvironmentHelper
    {
        public bool UserInteractive => System.Environment.UserInteractive;
        public string UserName => System.Environment.UserName;
        public string UserDomainName => System.Environment.UserDomainName;

    }
}
