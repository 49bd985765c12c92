/*
 * Per-user agent parameters: company identifier, domain, session id, time zone, user name,
 * principal name and version, all settable. UserAgent is the only read-only member.
 */
namespace Privaro.Channels.Agent.Core.Settings
{
    /// <summary>
    /// Configure various user parameters
    /// </summary>
    public interface IUserSettings
    {
        string CompanyIdentifier { get; set; }
        string DomainName { get; set; }
        int SessionId { get; set; }
        string TimeZone { get; set; }
        string UserAgent { get; }
        string UserName { get; set; }
        string UserPrincipalName { get; set; }
        string Version { get; set; }
    }
}
