/*
 * Reads offline log lines of the form "timestamp;message" from the save-logs folder, merges lines
 * with the same message into one counted entry, and posts them as JSON to the agent-logs endpoint.
 * ProcessOfflineLogsAsync drives the flow: it checks that the folder exists, deletes expired
 * files, parses every .csv file through AddEntryToList, prefixes repeated messages with their
 * count, and hands the list to SendAgentLogsAsync. When the post returns without throwing, the
 * whole folder is deleted. When the post throws, the folder is kept and the error is logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Privaro.Channels.Agent.Models;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Tools.Helpers;

namespace Privaro.Channels.Agent.Helpers
{
    /// <summary>
    /// Log sending and <b>sent</b> Log management helper
    /// </summary>
    public class LoggerHelper(
        IPathsHelper pathsHelper,
        ILogger<LoggerHelper> logger,
        IRessourceHelper ressourceHelper,
        IHttpRequestHelper httpRequestHelper,
        IFileSystem fileSystem,
        IDateHelper dateHelper)
        : ILoggerHelper
    {
        public async Task ProcessOfflineLogsAsync()
        {
            string logDirectory = pathsHelper.SaveLogsFolderPath();
            if (!fileSystem.Directory.Exists(logDirectory))
            {
                logger.LogInformation("No temporary log files found for purge: directory {Directory} does not exists", logDirectory);
                return;
            }

            // The purge runs before reading, so files past the age limit are deleted instead of
            // sent.
            PurgeExpiredOfflineLogFiles();

            List<AgentLog> agentLogs = [];

            try
            {
                foreach (var path in fileSystem.Directory.EnumerateFiles(logDirectory, "*.csv"))
                {
                    using var reader = new StreamReader(path);
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        string[] parts = line.Split(';');
                        // Lines with fewer than two ';'-separated fields, such as blank lines, are
                        // skipped. Only the first two fields are used, so a message that contains
                        // ';' is cut at its first ';'.
                        if (parts.Length >= 2)
                        {
                            agentLogs = AddEntryToList(parts, agentLogs);
                        }
                    }
                }

                if (agentLogs.Any())
                {
                    ManageMessageCount(agentLogs);
                    SendAgentLogsAsync(agentLogs);
                }
            }
            catch (Exception ex)
            {
                // A read or parse failure in any file lands here before anything is sent, so the
                // whole batch waits for a later run.
                logger.LogError(ex, "Failed to read CSV file");
            }
        }

        private void PurgeExpiredOfflineLogFiles()
        {
            try
            {
                logger.LogDebug("Begin purge of temporary log files");

                string logDirectory = pathsHelper.SaveLogsFolderPath();

                foreach (var path in fileSystem.Directory.EnumerateFiles(logDirectory))
                {
                    DateTime lastWriteTime = fileSystem.File.GetLastWriteTimeUtc(path);
                    // The age is compared in fractional days against the UTC last-write time. A
                    // file written 30.5 days ago is deleted, while one written exactly 30 days ago
                    // is kept.
                    if ((DateTime.UtcNow - lastWriteTime).TotalDays > 30)
                    {
                        fileSystem.File.Delete(path);
                        logger.LogInformation("File deleted: {FilePath}", path);
                    }
                }
            }
            catch (System.Exception ex)
            {
                logger.LogError(ex, "Error while deleting temporary log files");
            }
        }

        /// <summary>
        /// Merges on exact message text and keeps the first occurrence's timestamp. For example,
        /// lines "t1;Disk full" and "t2;Disk full" give one entry with timestamp t1 and Count 2.
        /// The same list instance is mutated and returned.
        /// </summary>
        public List<AgentLog> AddEntryToList(string[] parts, List<AgentLog> agentLogs)
        {
            var logEntry = new AgentLog
            {
                TimeStamp = dateHelper.ParseExtendedIsoDateTime(parts[0]),
                Message = parts[1],
                Count = 1
            };

            var existingLog = agentLogs.Find(log => log.Message == logEntry.Message);

            if (existingLog != null)
            {
                existingLog.Count += 1;
            }
            else
            {
                agentLogs.Add(logEntry);
            }

            return agentLogs;
        }

        private void ManageMessageCount(List<AgentLog> agentLogs)
        {
            foreach (var log in agentLogs.Where(log => log.Count > 1))
            {
                // For example, Count 3 with "Disk full" becomes "Error encountered 3 times: Disk
                // full". Entries seen once keep their text unchanged.
                log.Message = $"Error encountered {log.Count} times: " + log.Message;
            }
        }

        private async Task SendAgentLogsAsync(List<AgentLog> agentLogs)
        {
            string url = ressourceHelper.PostAgentLogsUrl();
            string logDirectory = pathsHelper.SaveLogsFolderPath();

            try
            {
                var jsonContent = new StringContent(JsonSerializer.Serialize(agentLogs), Encoding.UTF8, "application/json");
                await httpRequestHelper.PostAsync(url, jsonContent);
                // The delete is recursive, so every file in the folder is removed, not only the
                // .csv files that were read.
                fileSystem.Directory.Delete(logDirectory, recursive: true);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send agent logs");
            }
        }
    }
}
