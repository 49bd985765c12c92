/*
 * File helpers built directly on System.IO and NLog that log failures instead of throwing them.
 * GetUpnFilePath builds a per-user file name, CleanDirectory empties or creates a folder, and
 * ReadFileContent and WriteFileContent move raw bytes into and out of single files. A missing file
 * or an I/O error makes a read return an empty array and makes a write do nothing, so the return
 * value alone does not show whether a call failed.
 */
using System;
using System.IO;
using NLog;

namespace Privaro.Channels.Agent.Core.Helpers.Deprecated
{
    public class SharedFileHelper : ISharedFileHelper
    {
        /// <summary>
        /// The logger is looked up on every access rather than held in a field.
        /// </summary>
        private static Logger Logger => LogManager.GetCurrentClassLogger();

        public string GetUpnFilePath(string folderPath, string domainName, string userName)
        {
            return Path.Combine(folderPath, "upn-" + domainName + "-" + userName + ".txt");
        }

        [Obsolete("Should be replaced by not static interface implementation")]
        public void CleanDirectory(string folderPath)
        {
            Logger.Debug("Begin cleaning directory {path}", folderPath);

            if (Directory.Exists(folderPath))
            {
                // Only top-level files are listed, so subfolders and their contents survive; each
                // failed delete is logged and the loop continues.
                var currentListFiles = Directory.GetFiles(folderPath);
                foreach (var fileName in currentListFiles)
                {
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(" - Unable to delete File {fileName} with execption {message}", fileName, ex.Message);
                    }
                }
            }
            else
            {
                try
                {
                    // A missing folder is created instead, so afterwards the folder normally
                    // exists and holds no top-level files.
                    Directory.CreateDirectory(folderPath);
                }
                catch (Exception exception)
                {
                    Logger.Error(" - An error occured while creating folder at pat {path} with message: {message}", folderPath, exception.Message);
                }
            }

            Logger.Debug("End cleaning directory {path}", folderPath);
        }

        [Obsolete("Should be replaced by not static interface implementation")]
        public byte[] ReadFileContent(string path)
        {
            // Starts empty so a missing or unreadable file yields a zero-length array, never null.
            var bytes = new byte[0];

            try
            {
                if (File.Exists(path))
                {
                    Logger.Debug("Reading File content {path}", path);
                    bytes = File.ReadAllBytes(path);
                }
                else
                {
                    Logger.Warn("File at path {path} does not exist", path);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("An error occured while reading file {path} with exception {message}", path, ex.Message);
                Logger.Warn("The current User may not have an UPN");
            }

            return bytes;
        }

        [Obsolete("Should be replaced by not static interface implementation")]
        public void WriteFileContent(string path, byte[] content)
        {
            try
            {
                Logger.Debug("Writing File content {path}", path);

                // Existing files are never overwritten; the call logs an error and leaves the file
                // as it is.
                if (!File.Exists(path))
                {
                    File.WriteAllBytes(path, content);
                }
                else
                {
                    Logger.Error("Unable to write the file at {path} since it already exists", path);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("An error occured while writing file {path} with exception {message}", path, ex.Message);
            }
        }
    }
}
