using System.IO;
using IO = System.IO.Abstractions;

namespace Privaro.Channels.Agent.Core.Helpers
{
    public interface ISharedFileHelper
    {
        /// <summary>
        /// Removes the directory's content, unlike DeleteOldFiles, which takes a directory and a
        /// folder name separately.
        /// </summary>
        void CleanDirectory(string folderPath);
        byte[] ReadFileContent(string path);
        void WriteFileContent(string path, byte[] content);
        void DeleteOldFiles(string directoryPath, string folder);
        /// <summary>
        /// Delete the file at the specified path if it exists
        /// </summary>
        /// <param name="filePath">Path to the file to be deleted</param>
        /// <returns>true if the file was deleted, false otherwise</returns>
        bool DeleteFileIfExists(string filePath);
        /// <summary>
        /// Returns the abstraction's directory type, so callers work against System.IO.Abstractions
        /// rather than System.IO.
        /// </summary>
        IO.IDirectoryInfo CreateDirectory(string path);
        bool FileExists(string filePath);
        void CreateFolderIfNotExists(string folderName);
    }
}
