/*
 * Contract for getting a file's SHA-256 hash as text from its path.
 */
namespace Privaro.Security.Crypt.Helpers
{
    public interface IHashHelper
    {
        string GetSha256HashFromFilePath(string filePath);
    }
}
