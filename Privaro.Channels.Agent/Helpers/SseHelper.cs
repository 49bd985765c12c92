/*
 * Builds and caches a signed JWT Bearer header for the agent's requests, builds the SSE connection
 * URL, and stores the connection id the server sends. GetAuthenticationHeaderValue rebuilds the
 * token through UpdateAuthorizationHeader, using the configured secret key, only when no header is
 * cached or the cached token has reached ValidTo. The token carries company, domain, version, user
 * name, time zone and an optional UPN claim from the user settings, and lasts
 * TokenDurationInMinutes. currentAccessToken and authenticationHeaderValue are set together and
 * only on a successful build.
 */
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using Privaro.Channels.Agent.Core.Models;
using Privaro.Channels.Agent.Core.Settings;
using Privaro.Channels.Agent.Enums;
using System.Net.Http.Headers;
using System.Security.Claims;
using Privaro.Channels.Agent.Jwt;
using Privaro.Channels.Agent.Provider;
using Privaro.Channels.Tools.Provider;
namespace Privaro.Channels.Agent.Helpers
{
    public class SseHelper : ISseHelper
    {

        /// <summary>
        /// Holds the last generated token, so its ValidTo can decide when to rebuild the header.
        /// </summary>
        private SecurityToken currentAccessToken;

        private AuthenticationHeaderValue authenticationHeaderValue;
        private const string AUTHENTICATIONSCHEME = "Bearer";
        private readonly ILogger<SseHelper> logger;
        private readonly IChannelsConfiguration configuration;
        private readonly IUserSettings userSettings;
        private readonly ISigningTool signingTool;

        private readonly ITimeProvider timeProvider;
        /// <summary>
        /// With 120 minutes, a token issued at time t expires at t+120. The first call at or after
        /// that moment builds a new one.
        /// </summary>
        public int TokenDurationInMinutes => 120;

        public SseHelper(
            ILogger<SseHelper> logger, 
            IChannelsConfiguration configuration, 
            IUserSettings userSettings, 
            ISigningTool signingTool,
            ITimeProvider timeProvider)
        {
            this.logger = logger;
            this.configuration = configuration;
            this.userSettings = userSettings;
            this.signingTool = signingTool;
            this.timeProvider = timeProvider;
        }

        public AuthenticationHeaderValue GetAuthenticationHeaderValue()
        {
            // If the rebuild aborts because of a missing key or missing settings, this returns the
            // previous header, which may be expired, or null if none was ever built.
            if (authenticationHeaderValue == null || IsCurrentAccessTokenExpired())
            {
                UpdateAuthorizationHeader(configuration.SecretKey);
            }
            return authenticationHeaderValue;
        }

        private bool IsCurrentAccessTokenExpired()
            => currentAccessToken == null || timeProvider.UtcNow >= currentAccessToken.ValidTo;


        /// <summary>
        /// Domain and user names are URL encoded, so characters such as &amp; or = keep to their
        /// own query value.
        /// </summary>
        public string GetSseConnectionUrl(string domainName, string userName)
        {
            // Escaping keeps reserved characters inside their value. For example, a domain "a&b"
            // becomes "a%26b" and cannot start a new parameter.
            return $"{configuration.SseServerUrl}/sse/api/v2/sse?domainName={Uri.EscapeDataString(domainName)}&userName={Uri.EscapeDataString(userName)}";
        }


        /// <summary>
        /// Any failed precondition logs an error and returns without changing the cached token or
        /// header.
        /// </summary>
        public void UpdateAuthorizationHeader(string secretKey)
        {
            if(string.IsNullOrEmpty(secretKey))
            {
                logger.LogError("Cannot generate Authorization: missing the secretKey. Aborting authorization header update.");
                return;
            }

            // Whitespace-only values count as missing, because each of these fields becomes a
            // required claim.
            if (string.IsNullOrWhiteSpace(userSettings.CompanyIdentifier) ||
                string.IsNullOrWhiteSpace(userSettings.DomainName) ||
                string.IsNullOrWhiteSpace(userSettings.Version) ||
                string.IsNullOrWhiteSpace(userSettings.UserName) ||
                string.IsNullOrWhiteSpace(userSettings.TimeZone))
            {
                logger.LogError("Cannot generate authorization header, some fields of userSettings are not filled. Aborting authorization header update.");
                return;
            }

            logger.LogInformation("Generating security token with DomainName: {DomainName}, UserName: {UserName}, Version: {Version}, TimeZone: {TimeZone}",
                userSettings.DomainName, userSettings.UserName, userSettings.Version, userSettings.TimeZone);

            var tokenHandler = new JwtSecurityTokenHandler();
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(
                    new Claim[]
                    {
                         new Claim(CustomClaimType.CompanyIdentifier, userSettings.CompanyIdentifier),
                         new Claim(CustomClaimType.DomainName, userSettings.DomainName),
                         new Claim(CustomClaimType.Version, userSettings.Version),
                         new Claim(ClaimTypes.Name, userSettings.UserName),
                         new Claim(CustomClaimType.TimeZone, userSettings.TimeZone)
                    }),
                SigningCredentials = signingTool.GetCredentials(secretKey),             
                IssuedAt = timeProvider.UtcNow,
                Expires = timeProvider.UtcNow.AddMinutes(TokenDurationInMinutes)
            };

            // Only null skips the UPN claim. An empty string is still added as a claim.
            if (userSettings.UserPrincipalName != null)
            {
                Claim upnClaim = new Claim(ClaimTypes.Upn, userSettings.UserPrincipalName);
                tokenDescriptor.Subject.AddClaim(upnClaim);
            }

            // IssuedAt and Expires both come from timeProvider, so ValidTo matches the clock that
            // IsCurrentAccessTokenExpired checks.
            var token = tokenHandler.CreateToken(tokenDescriptor);
            logger.LogInformation("Security token generated");

            currentAccessToken = token;
            authenticationHeaderValue = new AuthenticationHeaderValue(AUTHENTICATIONSCHEME, tokenHandler.WriteToken(token));

            
        }

        /// <summary>
        /// Content must parse as a GUID. Otherwise an ArgumentException is thrown, and the stored
        /// connection id stays unchanged.
        /// </summary>
        public async Task SetConnectionId(IMessage message)
        {

            if (!Guid.TryParse(message.Content, out _))
            {
                throw new ArgumentException(message.Content + " is an invalid GUID");
            }
            SSE.ConnectionInfo.ConnectionId = new Guid(message.Content);

            await Task.CompletedTask;
        }
    }
}
