using System;
using System.IO.Abstractions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Privaro.Channels.Agent.Core;
using Privaro.Channels.Agent.Core.Enums;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Agent.Core.Models;
using Privaro.Channels.Agent.Core.Settings;
using Privaro.Channels.Business.Enums;

namespace Privaro.Channels.Agent.Helpers
{
    /// <summary>
    /// Every client requires the user settings checked in GetHttpClient. Requests with retries go
    /// through RetryAsync.
    /// </summary>
    public class HttpRequestHelper : IHttpRequestHelper
    {
        private readonly ILogger<HttpRequestHelper> logger;
        private readonly IUserSettings userSettings;
        private readonly IPathsHelper pathsHelper;
        private readonly IFileSystem fileSystem;
        private readonly IHttpClientFactory httpClientFactory;

        public HttpRequestHelper(ILogger<HttpRequestHelper> logger, IUserSettings userSettings, IPathsHelper pathsHelper, IFileSystem fileSystem, IHttpClientFactory httpClientFactory)
        {
            this.logger = logger;
            this.userSettings = userSettings;
            this.pathsHelper = pathsHelper;
            this.fileSystem = fileSystem;
            this.httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// GetHttpClient runs outside the retry loop, so missing user settings throw straight to
        /// the caller. The same content instance is reused on every attempt.
        /// </summary>
        public async Task<HttpResponseMessage?> PostAsync(string requestUri, HttpContent content, int maxNbOfAttempts = 30, int millisecondsDelay = 60000)
        {
            using HttpClient httpClient = GetHttpClient();
            // A fresh client is created per call. Accept is added only when the client does not
            // already define it.
            UpdateAcceptHeader("application/json", httpClient);

            return await RetryAsync(async () =>
            {
                return await httpClient.PostAsync(requestUri, content);
            }, requestUri, maxNbOfAttempts, millisecondsDelay);
        }

        /// <summary>
        /// A single attempt. Every exception is logged and null is returned.
        /// </summary>
        public async Task<HttpResponseMessage?> PostNoRetryAsync(string requestUri, HttpContent content)
        {
            HttpResponseMessage? response = null;
            try
            {
                using HttpClient httpClient = GetHttpClient();
                UpdateAcceptHeader("application/json", httpClient);
                logger.LogInformation("Sending logs to url {RequestUri}", requestUri);
                response = await httpClient.PostAsync(requestUri, content);
            }
            catch (TaskCanceledException e)
            {
                logger.LogWarning(e, e.CancellationToken.IsCancellationRequested ? "Task cancelled for unknown reason : {e.Message} inner : {e.InnerException?.Message} - url {requestUri}" : "Task cancelled because of timeout : {e.Message}  inner : {e.InnerException?.Message} - url {requestUri}", e.Message, e.InnerException?.Message, requestUri);
            }
            catch (HttpRequestException ex)
            {
                logger.LogWarning(ex, "An HTTP error occured while making the request {RequestUri}", requestUri);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, e.ToString());
            }

            return response;
        }

        public async Task<HttpResponseMessage?> GetAsync(string requestUri, int maxNbOfAttempts = 30, int millisecondsDelay = 60000)
        {
            using HttpClient httpClient = GetHttpClient();
            UpdateAcceptHeader("application/json", httpClient);

            return await RetryAsync(async () =>
            {
                return await httpClient.GetAsync(requestUri);
            }, requestUri, maxNbOfAttempts, millisecondsDelay);
        }


        public async Task<HttpResponseMessage?> PostAckAsync(IMessage message, string ackUrl)
        {
            var content = new StringContent(JsonConvert.SerializeObject(message), Encoding.UTF8, "application/json");
            // With the defaults this is up to 30 attempts, 60 s apart: at most 29 waits, about 29
            // minutes.
            return await PostAsync(ackUrl, content);
        }

        /// <summary>
        /// Returns the target path, or an empty string when the URI is not absolute. The path comes
        /// back even when the download failed and the file was deleted.
        /// </summary>
        public async Task<string> TryDownloadAsync(string fileUri, string fileName, string acceptHeader)
        {
            string filePath = string.Empty;

            using HttpClient httpClient = GetHttpClient();
            UpdateAcceptHeader(acceptHeader, httpClient);

            try
            {
                // Relative URIs are refused and nothing is downloaded.
                if (Uri.TryCreate(fileUri, UriKind.Absolute, out Uri? uriResult))
                {
                    // LocalPath supplies the file name only when fileName is empty.
                    filePath = GetFilePath(fileName, uriResult.LocalPath);

                    // An existing file with the same name is reused as-is, whatever its content.
                    if (!System.IO.File.Exists(filePath))
                    {
                        logger.LogInformation("Start downloading the file {FileUri}", fileUri);
                        using HttpResponseMessage response = await httpClient.GetAsync(uriResult);
                        // A non-success status throws, and the catch below removes any file
                        // created.
                        response.EnsureSuccessStatusCode();

                        var responseStream = await response.Content.ReadAsStreamAsync();
                        using FileSystemStream file = fileSystem.File.OpenWrite(filePath);
                        await responseStream.CopyToAsync(file);
                    }
                    else
                    {
                        logger.LogDebug("File to download seems to already exists so download is skipped: {FileUri}", fileUri);
                    }
                }
                else
                {
                    logger.LogError("Error while trying to create an uri from {Uri}", fileUri);
                }
            }
            catch (Exception e)
            {
                logger.LogError(e.Message);
                // Only a failed download gets here with the file on disk: it is partial, so it is deleted
                if (fileSystem.File.Exists(filePath))
                {
                    fileSystem.File.Delete(filePath);
                }
            }

            return filePath;
        }

        public string GetFilePath(string fileName, string basePath = "")
        {
            // An empty fileName falls back to the last segment of basePath, so "/res/a.xml" gives
            // "a.xml". The lower-cased extension then picks the folder, putting ".XML" and ".xml"
            // together.
            string actualFileName = string.IsNullOrEmpty(fileName) ? fileSystem.Path.GetFileName(basePath) : fileName;

            // get file extension
            var extension = fileSystem.Path.GetExtension(actualFileName).ToLower();

            // define folder name
            var directory = pathsHelper.GetFolder(extension);

            // if folder doesn't exists : create
            if (!fileSystem.Directory.Exists(directory))
            {
                fileSystem.Directory.CreateDirectory(directory);
                logger.LogInformation("Directory {DirectoryPath} has been created", directory);
            }

            // return absolute path
            return fileSystem.Path.Combine(directory, actualFileName);
        }


        /// <summary>
        /// Retries only when there is no response or the status is 503. Any other status, including
        /// errors, is returned at once. The do-while makes at least one attempt, even when
        /// maxNbOfAttempts is 0 or less.
        /// </summary>
        private async Task<HttpResponseMessage?> RetryAsync(Func<Task<HttpResponseMessage>> func, string requestUri, int maxNbOfAttempts = 30, int millisecondsDelay = 60000)
        {
            int nbOfAttempts = 0;
            HttpResponseMessage? response = null;
            bool retry;
            do
            {
                try
                {
                    logger.LogInformation("Attempt #{NbOfAttempts} to query url {RequestUri}", ++nbOfAttempts, requestUri);
                    response = await func.Invoke().ConfigureAwait(true);
                }
                catch (TaskCanceledException e)
                {
                    string taskCancelledMessage = e.CancellationToken.IsCancellationRequested ? "Task cancelled for unknown reason" : "Task cancelled because of timeout";
                    logger.LogWarning(e, "{ErrorMessage} : {Message} inner : {InnerExceptionMessage} - url {RequestUri}", taskCancelledMessage, e.Message, e.InnerException?.Message, requestUri);
                }
                catch (HttpRequestException ex)
                {
                    logger.LogWarning(ex, "An HTTP error occured while making the request {Uri} : {ErrorMessage}", requestUri, ex.Message);
                }
                catch (Exception e)
                {
                    logger.LogError(e, e.ToString());
                }
                finally
                {
                    // Decided in finally so that attempts that threw are retried too.
                    retry = response == null || response.StatusCode == HttpStatusCode.ServiceUnavailable;
                    if (retry)
                    {
                        logger.LogInformation("Failed to query url {RequestUri} with code {ResponseStatusCode}", requestUri, response?.StatusCode);
                        // On the last attempt there is no delay, and a 503 response is returned
                        // undisposed to the caller. Earlier 503 responses are disposed before
                        // waiting.
                        if (nbOfAttempts < maxNbOfAttempts)
                        {
                            logger.LogInformation("New attempt in {Delay}s ...", millisecondsDelay / 1000);
                            response?.Dispose();
                            response = null;
                            await Task.Delay(millisecondsDelay);
                        }
                    }
                }
            }
            while (nbOfAttempts < maxNbOfAttempts & retry);

            return response;
        }

        public virtual HttpClient GetHttpClient()
        {
            // UserName, CompanyIdentifier, DomainName and Version must all be set. Otherwise this
            // throws InvalidOperationException, which PostAsync, GetAsync and TryDownloadAsync do
            // not catch.
            if (userSettings.UserName is not null && userSettings.CompanyIdentifier is not null && userSettings.DomainName is not null && userSettings.Version is not null)
            {
                return httpClientFactory.CreateClient(HttpClients.HttpClientName);
            }
            else
            {
                throw new InvalidOperationException("It was not possible to create an HttpClient because one field of the userSettings is missing.");
            }
        }

        private void UpdateAcceptHeader(string acceptHeader, HttpClient httpClient)
        {
            // An existing Accept value is never replaced. If the client already has one, the
            // requested type is not applied.
            if (!httpClient.DefaultRequestHeaders.Contains("Accept"))
            {
                httpClient.DefaultRequestHeaders.Add("Accept", acceptHeader);
            }
        }
    }
}
