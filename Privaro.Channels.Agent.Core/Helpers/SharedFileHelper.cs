/*
 * File and folder operations that run through the injected IFileSystem and log through ILogger.
 * Reading, writing, cleaning and deleting catch exceptions and log them, so callers learn of
 * failure only from results: ReadFileContent returns an empty array, DeleteFileIfExists returns
 * false, and WriteFileContent and CleanDirectory just log. CreateDirectory, by contrast, lets its
 * errors reach the caller. DeleteOldFiles purges top-level files older than thirty days.
 */
using System;
using System.IO.Abstractions;
using Microsoft.Extensions.Logging;

namespace Privaro.Channels.Agent.Core.Helpers
{
    public class SharedFileHelper : ISharedFileHelper
    {
        private readonly ILogger<SharedFileHelper> logger;
        private readonly IFileSystem fileSystem;
        /// <summary>
        /// Age limit in days for DeleteOldFiles; a file must be strictly older than this to be
        /// removed.
        /// </summary>
        private const int MAXDAYS = 30;

        public SharedFileHelper(IFileSystem fileSystem, ILogger<SharedFileHelper> logger)
        {
            this.fileSystem = fileSystem;
            this.logger = logger;
        }

        public IDirectoryInfo CreateDirectory(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            // No catch here, unlike CreateFolderIfNotExists: I/O and permission errors reach the
            // caller. Creating a folder that already exists just returns it.
            return fileSystem.Directory.CreateDirectory(path);
        }

        public void CleanDirectory(string folderPath)
        {
            logger.LogDebug("Begin cleaning directory {path}", folderPath);

            if (fileSystem.Directory.Exists(folderPath))
            {
                // Only top-level files are deleted; subfolders stay, and a failed delete is logged
                // without stopping the loop.
                var currentListFiles = fileSystem.Directory.GetFiles(folderPath);
                foreach (var fileName in currentListFiles)
                {
                    try
                    {
                        fileSystem.File.Delete(fileName);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(" - Unable to delete File {fileName} with execption {message}", fileName, ex.Message);
                    }
                }
            }
            else
            {
                try
                {
                    // A missing folder is created, so on success the folder exists and has no
                    // top-level files.
                    fileSystem.Directory.CreateDirectory(folderPath);
                }
                catch (Exception exception)
                {
                    logger.LogError(" - An error occured while creating folder at pat {path} with message: {message}", folderPath, exception.Message);
                }
            }

            logger.LogDebug("End cleaning directory {path}", folderPath);
        }

        public byte[] ReadFileContent(string path)
        {
            // Stays empty for a missing file or a read error, so the result is never null, but an
            // empty file looks the same as a failure.
            var bytes = new byte[0];

            try
            {
                if (fileSystem.File.Exists(path))
                {
                    logger.LogDebug("Reading File content {path}", path);
                    bytes = fileSystem.File.ReadAllBytes(path);
                }
                else
                {
                    logger.LogWarning("File at path {path} does not exist", path);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning("An error occured while reading file {path} with exception {message}", path, ex.Message);
                logger.LogWarning("The current User may not have an UPN");
            }

            return bytes;
        }

        public void WriteFileContent(string path, byte[] content)
        {
            try
            {
                logger.LogDebug("Writing File content {path}", path);

                // Existing files are never overwritten; that case is logged as an error and
                // nothing is written.
                if (!fileSystem.File.Exists(path))
                {
                    fileSystem.File.WriteAllBytes(path, content);
                }
                else
                {
                    logger.LogError("Unable to write the file at {path} since it already exists", path);
                }
            }
            catch (Exception ex)
            {
                logger.LogError("An error occured while writing file {path} with exception {message}", path, ex.Message);
            }
        }

        public bool DeleteFileIfExists(string filePath)
        {
            // True when the file is gone afterwards or was never there; false only when the delete
            // throws.
            var result = true;

            try
            {
                if (fileSystem.File.Exists(filePath))
                {
                    fileSystem.File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning("Could not delete specified file {filePath} with error: {message}", filePath, ex);
                result = false;
            }
            return result;
        }

        public void DeleteOldFiles(string directoryPath, string folder)
        {
            // One timestamp serves the whole pass and is compared with each file's local
            // LastWriteTime. A file written 30.5 days ago gives TotalDays 30.5, which is over 30,
            // so it is deleted; a file exactly 30 days old is kept. Only top-level files of
            // directoryPath are examined, and folder only labels the log lines.
            var now = DateTime.Now;

            logger.LogInformation("Begin {folder} Purge", folder);

            if (fileSystem.Directory.Exists(directoryPath))
            {
                var filePaths = fileSystem.Directory.GetFiles(directoryPath);

                foreach (var filePath in filePaths)
                {
                    var fileInfo = fileSystem.FileInfo.New(filePath);

                    var diff = now - fileInfo.LastWriteTime;
                    if (diff.TotalDays > MAXDAYS)
                    {
                        logger.LogInformation("Deleting expired File ({fileInfoLastWriteTime} > {MAXDAYS} days]: {fileInfoName}", fileInfo.LastWriteTime, MAXDAYS, fileInfo.Name);
                        try
                        {
                            fileSystem.File.Delete(filePath);
                            logger.LogTrace("File deleted: {fileInfoName}", fileInfo.Name);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError("Error deleting file: {fileInfo.Name}, {exMessage}", fileInfo.Name, ex.Message);
                        }
                    }
                }
            }
            else
            {
                logger.LogInformation("The specified directory does not exist: {directoryPath}", directoryPath);
            }

            logger.LogInformation("End {folder} Purge", folder);
        }

        public bool FileExists(string filePath)
        {
            return fileSystem.File.Exists(filePath);
        }

        public void CreateFolderIfNotExists(string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName))
            {
                logger.LogError("Asking for the creation of a null folder.");
                return;
            }

            // A name with an extension is taken as a file path and its parent folder is created:
            // "C:\Data\log.txt" gives "C:\Data". A folder named like "Logs.old" is handled the
            // same way.
            var extension = fileSystem.Path.GetExtension(folderName);
            var target = folderName;
            if (!string.IsNullOrWhiteSpace(extension))
            {
                // A file path was given instead of a folder
                target = fileSystem.Path.GetDirectoryName(folderName);
            }

            // A bare file name such as "log.txt" has no directory part, so the method logs and
            // stops.
            if (string.IsNullOrEmpty(target))
            {
                logger.LogError("Folder to create is null");
                return;
            }

            // Returns quietly if the folder already exists; creation errors are logged, not
            // thrown.
            if (fileSystem.Directory.Exists(target))
            {
                return;
            }

            try
            {
                fileSystem.Directory.CreateDirectory(target);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error while trying to create folder: {FolderName}", target);
            }
        }
    }
}
