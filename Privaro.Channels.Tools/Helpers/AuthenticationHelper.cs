using Privaro.Security.Crypt.Helpers;

namespace Privaro.Channels.Tools.Helpers
{
    /// <summary>
    /// AuthenticationHelper class...
    /// </summary>
    public class AuthenticationHelper : IAuthenticationHelper
    {
        /// <summary>
        /// Gets security hash for a given password..
        /// </summary>
        /// <param name="password">input password.</param>
        /// <returns> return security hash for a given password.</returns>
        public static string CalcPasswordHash(string password)
        {
            // The 12 is passed as the fixed work factor for every new hash; keep it consistent
            // with what CalcPasswordHash callers expect when changing it.
            return CryptHelper.GetCryptSecurityData(password, 12);
        }

        /// <summary>
        /// Verifies the password hash matches hashed password.
        /// </summary>
        /// <param name="password">The password.</param>
        /// <param name="passwordHash">The password hash.</param>
        /// <returns>Confirm user matches with we saved password</returns>
        public static bool VerifyPasswordHash(string password, string passwordHash)
        {
            // VerifyPasswordMatchesHashPassword is invoked as a delegate, so it throws
            // NullReferenceException if it was never assigned.
            return CryptHelper.VerifyPasswordMatchesHashPassword.Invoke(password, passwordHash);
        }
    }
}
