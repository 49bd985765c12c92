/*
 * Provides a logging provider whose loggers send each Error or Critical entry, as a one-item JSON
 * array, in a POST to the agent-logs URL. When that request gets no response or a non-success
 * status, the entry is appended to a daily CSV file instead. HttpLoggingProvider gives every
 * category a new HttpLogger built from the same helpers, and the category name is not used. All
 * logger instances share one static lock, so file appends within the process never overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Privaro.Channels.Agent.Helpers;
using Privaro.Channels.Agent.Core.Helpers;
using System.IO.Abstractions;
using Newtonsoft.Json;
using Privaro.Channels.Agent.Models;
using System.Text.Json;
using Privaro.Channels.Tools.Helpers;
using Privaro.Channels.Tools.Provider;

namespace Privaro.Channels.Agent.Middleware
{
    public class HttpLogger : ILogger
    {
        private readonly IHttpRequestHelper httpRequestHelper;
        private readonly IRessourceHelper ressourceHelper;
        private readonly IPathsHelper pathsHelper;
        private readonly IFileSystem fileSystem;
        private readonly ITimeProvider timeProvider;
        private readonly IDateHelper dateHelper;
        private readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        // One writer at a time, so two entries saved together do not fight over the same file
        private static readonly System.Threading.SemaphoreSlim saveLock = new System.Threading.SemaphoreSlim(1, 1);

        public HttpLogger(IHttpRequestHelper httpRequestHelper, IRessourceHelper ressourceHelper, IPathsHelper pathsHelper, IFileSystem fileSystem, ITimeProvider timeProvider, IDateHelper dateHelper)
        {
            this.httpRequestHelper = httpRequestHelper;
            this.ressourceHelper = ressourceHelper;
            this.pathsHelper = pathsHelper;
            this.fileSystem = fileSystem;
            this.timeProvider = timeProvider;
            this.dateHelper = dateHelper;
        }

        /// <summary>
        /// Scopes are not supported; a using block over the returned null still compiles and runs.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        {
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // Only Error and Critical pass; Trace through Warning are dropped before any work is
            // done.
            return logLevel >= LogLevel.Error;
        }

        /// <summary>
        /// ILogger.Log returns void, so this async method hands control back at the first await.
        /// The POST and any file fallback finish later without the caller waiting, and the caller
        /// cannot catch an exception raised after that point.
        /// </summary>
        public async void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }
            // Create log entry
            var logEntries = new List<AgentLog>{
                new()
                {
                    // The timestamp is the provider's UTC time when the entry is logged;
                    // ConsumersAgentId and Count stay at 0.
                    TimeStamp = await timeProvider.GetUtcNowAsync(),
                    Message = formatter(state, exception),
                }
            };
            // Serialize log entry to JSON
            using var queryContent = new StringContent(System.Text.Json.JsonSerializer.Serialize(logEntries), Encoding.UTF8, "application/json");

            // Make POST request without retry
            var url = ressourceHelper.PostAgentLogsUrl();
            // A single attempt with no retry; a null response is treated the same as a failure
            // status.
            using var response = await httpRequestHelper.PostNoRetryAsync(url, queryContent);
            // Check if the request was successful
            if (response == null || !response.IsSuccessStatusCode)
            {
                // If failed, save log entry to file
                await SaveLogInFile(logEntries[0]);
            }
        }


        private async Task SaveLogInFile(AgentLog logEntry)
        {
            var logDirectory = pathsHelper.SaveLogsFolderPath();
            // The folder is created on demand the first time a fallback save happens.
            if (!fileSystem.Directory.Exists(logDirectory))
            {
                fileSystem.Directory.CreateDirectory(logDirectory);
            }
            var now = await timeProvider.GetUtcNowAsync();

            // The name uses the time of saving, not the entry's timestamp, so an entry logged just
            // before midnight and saved after it goes into the next day's file.
            var logFileName = $"log-{now:yyyy-MM-dd}.csv";
            var logFilePath = Path.Combine(logDirectory, logFileName);
            // One line per entry: the extended ISO timestamp, a ';', then the message; a ';' or
            // line break inside the message is written as-is.
            var logEntryString = dateHelper.FormatToExtendedIsoString(logEntry.TimeStamp) + ";" + logEntry.Message;
            // Acquired before the try, so Release in the finally runs only after a successful
            // wait.
            await saveLock.WaitAsync();
            try
            {
                // true opens the file in append mode and creates it if missing; this write goes
                // through System.IO directly rather than the injected fileSystem.
                using (var writer = new StreamWriter(logFilePath, true))
                {
                    await writer.WriteLineAsync(logEntryString);
                }
                logger.Info("Log saved successfully to " + logFilePath);
            }
            catch (Exception ex)
            {
                // Write failures are logged through NLog and swallowed, so that entry is not kept
                // anywhere.
                logger.Error(ex, "Failed to save log to CSV");
            }
            finally
            {
                saveLock.Release();
            }
        }
    }

    public sealed class HttpLoggingProvider : ILoggerProvider
    {
        private readonly IHttpRequestHelper httpRequestHelper;
        private readonly IRessourceHelper ressourceHelper;
        private readonly IPathsHelper pathsHelper;
        private readonly ITimeProvider timeProvider;
        private readonly IFileSystem fileSystem;
        private readonly IDateHelper dateHelper;

        public HttpLoggingProvider(IHttpRequestHelper httpRequestHelper, IRessourceHelper ressourceHelper, IPathsHelper pathsHelper, ITimeProvider timeProvider, IFileSystem fileSystem, IDateHelper dateHelper)
        {
            this.httpRequestHelper = httpRequestHelper;
            this.ressourceHelper = ressourceHelper;
            this.pathsHelper = pathsHelper;
            this.timeProvider = timeProvider;
            this.fileSystem = fileSystem;
            this.dateHelper = dateHelper;
        }

        /// <summary>
        /// Each call returns a fresh logger; the loggers share only the injected helpers and the
        /// static save lock.
        /// </summary>
        public ILogger CreateLogger(string categoryName)
        {
            return new HttpLogger(httpRequestHelper, ressourceHelper, pathsHelper, fileSystem, timeProvider, dateHelper);
        }

        /// <summary>
        /// Empty: the provider does not dispose any of the injected helpers.
        /// </summary>
        public void Dispose()
        { }
    }
}
