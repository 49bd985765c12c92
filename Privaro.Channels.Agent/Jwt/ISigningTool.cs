/*
 * Turns a secret key into JWT signing credentials.
 */
using Microsoft.IdentityModel.Tokens;

namespace Privaro.Channels.Agent.Jwt
{
    public interface ISigningTool
    {
        SigningCredentials GetCredentials(string secretKey);
    }
}
