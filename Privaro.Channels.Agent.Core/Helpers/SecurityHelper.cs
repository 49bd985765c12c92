/*
 * Recovers a secret key stored as Base64 text of DPAPI-protected bytes, using the machine scope.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Privaro.Channels.Agent.Core.Helpers
{
    public class SecurityHelper : ISecurityHelper
    {
        private readonly ILogger<SecurityHelper> logger;

        public SecurityHelper(ILogger<SecurityHelper> logger)
        {
            this.logger = logger;
        }

        public byte[] DecryptSecretKey(byte[] secretKey)
        {
            if (secretKey == null)
            {
                logger.LogError("Error, secret key to uncrypt is null");
                throw new ArgumentNullException(nameof(secretKey), "Secret key can't be null");
            }

            try
            {
                // The bytes are read as ASCII Base64 text and decoded back to the protected blob;
                // invalid Base64 throws a FormatException, which is logged and rethrown.
                var decryptedB64String = Convert.FromBase64String(Encoding.ASCII.GetString(secretKey));

                // Machine scope with no entropy means the blob must have been protected on this
                // same machine.
                return ProtectedData.Unprotect(decryptedB64String, null, DataProtectionScope.LocalMachine);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error while uncrypting the secret key");
                throw;
            }
        }
    }
}
