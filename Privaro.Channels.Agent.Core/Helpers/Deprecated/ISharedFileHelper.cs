/*
 * Older file helper contract: empty a directory, build a per-user path from folder, domain and
 * user name, and read or write raw bytes.
 */
using IO = System.IO.Abstractions;

namespace Privaro.Channels.Agent.Core.Helpers.Deprecated
{
    public interface ISharedFileHelper
    {
        void CleanDirectory(string folderPath);
        string GetUpnFilePath(string folderPath, string domainName, string userName);
        byte[] ReadFileContent(string path);
        void WriteFileContent(string path, byte[] content);
    }
}
