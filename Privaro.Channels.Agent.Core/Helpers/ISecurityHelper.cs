/*
 * Contract that turns an encrypted secret key into decrypted bytes.
 */
using System.Security.Cryptography;

namespace Privaro.Channels.Agent.Core.Helpers
{
    public interface ISecurityHelper
    {
        byte[] DecryptSecretKey(byte[] secretKey);
    }
}
