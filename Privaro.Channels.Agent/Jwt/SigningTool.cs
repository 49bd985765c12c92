/*
 * Builds HMAC-SHA256 signing credentials from a secret key that arrives in encrypted form.
 */
using Microsoft.IdentityModel.Tokens;
using NetCore.AutoRegisterDi;
using Privaro.Channels.Agent.Core.Helpers;


#pragma warning disable CA1416
namespace Privaro.Channels.Agent.Jwt
{
    public class SigningTool : ISigningTool
    {
        private readonly ISecurityHelper securityHelper;

        public SigningTool(ISecurityHelper securityHelper)
        {
            this.securityHelper = securityHelper;
        }

        public SigningCredentials GetCredentials(string secretKey)
        {
            // The string's ASCII bytes go to the security helper for decryption, and the decrypted
            // bytes become the symmetric key; non-ASCII characters turn into '?' before
            // decryption.
            var key = new SymmetricSecurityKey(securityHelper.DecryptSecretKey(System.Text.Encoding.ASCII.GetBytes(secretKey)));
            return new SigningCredentials(key, SecurityAlgorithms.HmacSha256Signature);
        }
    }
}
