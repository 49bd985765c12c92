namespace Privaro.Channels.Agent.Enums
{
    /// <summary>
    ///     Enumeration for types of claims that should appear on a Json Web Token.
    /// </summary>
    public static class CustomClaimType
    {
        /// <summary>
        /// Claim names written into the agent's tokens; the server reads them by these exact
        /// strings, so changing a value breaks authentication.
        /// </summary>
        public const string CompanyIdentifier = "company_identifier";
        public const string DomainName = "domain_name";
        public const string Version = "version";
        public const string TimeZone = "timezone";
    }
}
