using Konscious.Security.Cryptography;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Privaro.Security.Crypt.Helpers
{

    public class Argon2Helper : IArgon2Helper
    {
        private const int iterations = 2;
        private const int degreeOfParallelism = 1;
        private const int memorySize = 1024 * 19; // 19 MB
        private const int saltSize = 16;

        /// <summary>
        /// Computes the hash of a password using a random salt.
        /// </summary>
        /// <param name="password">The password to hash.</param>
        /// <returns>A base64 string that contains the hash and the salt.</returns>
        public string HashPassword(string password)
        {

            // Generate a random salt.
            var salt = GenerateRandomSalt();

            // Initialize Argon2id.
            var argon2id = new Argon2id(Encoding.UTF8.GetBytes(password));
            argon2id.Salt = salt;
            argon2id.DegreeOfParallelism = degreeOfParallelism;
            argon2id.Iterations = iterations;
            argon2id.MemorySize = memorySize;

            var hash = argon2id.GetBytes(32);

            // Salt + hash to one array.
            var hashSalt = salt.Concat(hash).ToArray();

            return Convert.ToBase64String(hashSalt);
        }

        /// <summary>
        /// Checks whether a password matches a hash.
        /// </summary>
        /// <param name="password">The password to check.</param>
        /// <param name="hashedPassword">The base64 string that contains the hash and salt.</param>
        public bool VerifyPassword(string password, string hashedPassword)
        {

            // Convert the hash and salt to a byte array.
            var backToBytes = Convert.FromBase64String(hashedPassword);

            // Take the salt that is in the hash.
            var salt = backToBytes.Take(saltSize).ToArray();

            // Take the hash that is in the hash :).
            var hash = backToBytes.Skip(saltSize).ToArray();

            // Same as before.
            var argon2id = new Argon2id(Encoding.UTF8.GetBytes(password));
            argon2id.Salt = salt;
            argon2id.DegreeOfParallelism = degreeOfParallelism;
            argon2id.Iterations = iterations;
            argon2id.MemorySize = memorySize;

            var newHash = argon2id.GetBytes(32);

            // Compare both hashes.
            return hash.SequenceEqual(newHash);
        }

        /// <summary>
        /// Creates a random salt.
        /// </summary>
        private byte[] GenerateRandomSalt()
        {
            var salt = new byte[saltSize];
            RandomNumberGenerator.Create().GetBytes(salt);
            return salt;
        }
    }
}
