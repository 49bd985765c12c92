/*
 * Computes the SHA-256 digest of a file on disk and returns it as an uppercase hexadecimal string.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Privaro.Security.Crypt.Helpers
{
    public class HashHelper : IHashHelper
    {
        /// <summary>
        /// Obtient le hash d'un fichier à partir d'un chemin
        /// </summary>
        /// <param name="filePath">Chemin du fichier</param>
        /// <returns></returns>
        public string GetSha256HashFromFilePath(string filePath)
        {
            // A missing path is reported as FileNotFoundException with the path in its message,
            // before any stream or hash object is created.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Le fichier n'existe pas: " + filePath);
            }

            using (SHA256 sha256 = SHA256.Create())
            {
                using (FileStream fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read))
                {
                    fileStream.Position = 0;
                    byte[] hashValue = sha256.ComputeHash(fileStream);
                    return ByteArrayToString(hashValue);
                }
            }
        }

        private string ByteArrayToString(byte[] array)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < array.Length; i++)
            {
                // "X2" writes each byte as two uppercase hex digits with a leading zero, so the 32
                // digest bytes become 64 characters; for example, 10 becomes "0A".
                sb.Append(array[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
