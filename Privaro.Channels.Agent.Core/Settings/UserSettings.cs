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
        /// <summary>
        /// When Version is null, UserAgent uses "0.0", giving "ChannelsAgent/0.0".
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Product and version, for example "ChannelsAgent/2.2.3.0".
        /// </summary>
        public string UserAgent => $"ChannelsAgent/{Version ?? "0.0"}";
    }
}
