/*
 * Contract for hashing a password and checking a password against a stored hash.
 */
namespace Privaro.Security.Crypt.Helpers
{
    public interface IArgon2Helper
    {
        string HashPassword(string password);
        bool VerifyPassword(string password, string hashedPassword);
    }
}
