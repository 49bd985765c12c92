using System.Reflection;

namespace Privaro.Channels.Agent.Core.Settings
{
    public class UserSettings : IUserSettings
    {
        public string CompanyIdentifier { get; set; }
        public string DomainName { get; set; }
        public int SessionId { get; set; }
        public string TimeZone { get; set; }
        public string UserName { get; set; }
        public string UserPrincipalName { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Product and version, for example "ChannelsAgent/1.0.0.0".
        /// </summary>
        public string UserAgent
        {
            get
            {
                var name = Assembly.GetEntryAssembly()?.GetName();
                return $"{name?.Name ?? "ChannelsAgent"}/{Version ?? name?.Version?.ToString() ?? "1.0"}";
            }
        }
    }
}
