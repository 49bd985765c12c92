using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Agent.Core.Models;
using Privaro.Channels.Agent.Core.Resolver;
using Privaro.Channels.Agent.Provider;

namespace Privaro.Channels.Agent.Helpers
{
    /// <summary>
    /// Helper class for executing criteria scripts and sending the criteria values to the server.
    /// </summary>
    public class CriteriaScriptHelper : ICriteriaScriptHelper
    {
        /// <summary>
        /// Number of hours after which cached criteria values are considered as expired
        /// </summary>
        private const int DELAY_EXPIRATION_CACHE_IN_HOURS = 48;

        private readonly ILogger<CriteriaScriptHelper> logger;
        private readonly IChannelsConfiguration configuration;
        private readonly IRessourceHelper ressourceHelper;
        private readonly IPathsHelper pathsHelper;
        private readonly IHttpRequestHelper httpRequestHelper;
        private readonly IScriptHelper scriptHelper;

        /// <summary>
        /// Constructor for CriteriaScriptHelper.
        /// </summary>
        public CriteriaScriptHelper(ILogger<CriteriaScriptHelper> logger, IChannelsConfiguration configuration, IRessourceHelper ressourceHelper, IPathsHelper pathsHelper, IHttpRequestHelper httpRequestHelper, IScriptHelper scriptHelper)
        {
            this.logger = logger;
            this.configuration = configuration;
            this.ressourceHelper = ressourceHelper;
            this.pathsHelper = pathsHelper;
            this.httpRequestHelper = httpRequestHelper;
            this.scriptHelper = scriptHelper;
        }

        /// <summary>
        /// Asynchronously executes criteria scripts from files with criterion ids from ressources and sends the results to the server.
        /// </summary>
        /// <param name="serverConnectionId">The ID of the connection to the server.</param>
        /// <param name="criteriaUrl">The folder url of criteria scripts.</param>
        public async Task SendCriteriaValuesAsync(string serverConnectionId, string criteriaUrl)
        {
            try
            {
                Dictionary<int, List<string>> criteriaValues = await GetCriteriaValuesAsync(criteriaUrl);
                SendCriteriaValues(serverConnectionId, criteriaValues);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Failed to send criteria values : {Message}", exception.Message);
                SendAckCriteriaValues(serverConnectionId, exception);
            }
        }

        private async Task<Dictionary<int, List<string>>> GetCriteriaValuesAsync(string criteriaUrl)
        {
            // get criteria ids from url
            List<int> criteriaIds = GetCriteriaIdsFromUrl(ressourceHelper.GetRootResourcesUrl(), criteriaUrl);
            DeleteUnusedScriptFiles(criteriaIds);

            // download or use local files and execute scripts
            return await GetCriteriaValuesFromScriptsAsync(ressourceHelper.GetRootResourcesUrl(), criteriaUrl, criteriaIds);
        }

        /// <summary>
        /// Gets the IDs of criteria from url.
        /// </summary>
        /// <returns>The IDs of the criteria.</returns>
        /// <exception cref="ArgumentException">Thrown when an error occurs while requesting the criteria Ids.</exception>
        public List<int> GetCriteriaIdsFromUrl(string serverUrl, string criteriaUrl)
        {
            List<int> criteriaIds;
            string url = serverUrl + criteriaUrl;

            logger.LogInformation("Get criteria scripts from url " + url);

            try
            {
                criteriaIds = ressourceHelper.GetFromServerAsync<List<int>>(url).Result;
            }
            catch (AggregateException exception)
            {
                throw new ArgumentException($"Failed to get criteria ids from {url} : {exception}");
            }

            return criteriaIds;
        }

        /// <summary>
        /// Sends criteria values to the server via a POST request.
        /// </summary>
        /// <param name="serverConnectionId">The ID of the connection to the server.</param>
        /// <param name="criteriaValues">The criteria values to be sent.</param>
        /// <exception cref="Exception">Thrown when an error occurs while sending a POST request.</exception>
        private void SendCriteriaValues(string serverConnectionId, Dictionary<int, List<string>> criteriaValues)
        {
            DateTime dateTimeNow = DateTime.Now;
            string format = "yyyy-MM-dd HH:mm:ss";
            bool isOldCache = true;
            Dictionary<int, List<string>> cacheObject = GetCriteriaValuesFromCache();
            if (cacheObject != null && cacheObject.TryGetValue(0, out List<string>? cacheValues))
            {
                DateTime cacheDate;
                DateTime.TryParseExact(cacheValues[0], format, CultureInfo.InvariantCulture, DateTimeStyles.None, out cacheDate);
                isOldCache = (dateTimeNow - cacheDate).TotalHours > DELAY_EXPIRATION_CACHE_IN_HOURS;
                cacheObject.Remove(0);
            }

            // are criteria values different from cache or contains errors or expired cache ? send them to server
            bool shouldPost = (IsDifferentFrom(criteriaValues, cacheObject) || criteriaValues.Any(c => c.Value.Contains("error"))) || isOldCache;
            if (shouldPost)
            {
                logger.LogInformation("Criteria values are different from the cached values, contains errors or were cached for more than 48h");
            }
            else
            {
                logger.LogInformation("Criteria values are identical to the cached values");
            }

            var response = PostCriteriaValues(serverConnectionId, shouldPost ? criteriaValues : new Dictionary<int, List<string>>());

            if (response != null && response.IsSuccessStatusCode)
            {
                logger.LogInformation("Post query succeeded");

                if (shouldPost)
                {
                    // refresh cache with criteriaValues and command date
                    criteriaValues[0] = new List<string>(1) { dateTimeNow.ToString(format) };
                    PutInCache(criteriaValues);
                }
            }
            else
            {
                logger.LogError("Post query failed with code {StatusCode} - {ReasonPhrase}", response?.StatusCode, response?.ReasonPhrase);
            }
        }

        /// <summary>
        /// Sends ack criteria values to the server via a POST request.
        /// Sends the exception message as the ack message
        /// </summary>
        /// <param name="serverConnectionId">The ID of the connection to the server.</param>
        /// <param name="exception">The exception leading to the error.</param>
        private void SendAckCriteriaValues(string serverConnectionId, Exception exception)
        {
            try
            {
                var response = AckCriteriaValues(serverConnectionId, exception);

                if (response != null && response.IsSuccessStatusCode)
                {
                    logger.LogInformation("Criteria acknowledgement succeeded");
                }
                else
                {
                    logger.LogError("Criteria acknowledgement query failed with code {StatusCode} - {ReasonPhrase}", response?.StatusCode, response?.ReasonPhrase);
                }
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Criteria acknowledgement query failed: {Message}", e.Message);
            }
        }

        private HttpResponseMessage? AckCriteriaValues(string srvConnectionId, Exception exception)
        {
            var url = ressourceHelper.GetAckCriteriaValuesUrl(srvConnectionId);

            logger.LogInformation("Ack criteria status to url {Url}", url);

            return httpRequestHelper.PostAckAsync(new Message() { Content = exception.Message }, url).Result;
        }

        /// <summary>
        /// Puts the criteria values in the cache.
        /// </summary>
        /// <param name="criteriaValues">The criteria values to be cached.</param>
        /// <exception cref="Exception">Thrown when a problem occurs while writing the cache.</exception>
        private void PutInCache(Dictionary<int, List<string>> criteriaValues)
        {
            string criteriaValuesJsonPath = GetCriteriaValuesJsonPath();
            var serializeObject = JsonConvert.SerializeObject(criteriaValues, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(criteriaValuesJsonPath, serializeObject);
            logger.LogInformation("Criteria values are cached");
        }

        /// <summary>
        /// Gets the cached criteria values.
        /// </summary>
        /// <returns>The cached criteria values.</returns>
        private Dictionary<int, List<string>> GetCriteriaValuesFromCache()
        {
            Dictionary<int, List<string>> criteriaValuesFromCache = new Dictionary<int, List<string>>();
            try
            {
                string criteriaValuesJsonPath = GetCriteriaValuesJsonPath();
                if (!File.Exists(criteriaValuesJsonPath))
                {
                    using (FileStream stream = File.Create(criteriaValuesJsonPath))
                    {
                        stream.Close();
                    }
                }

                var criteriaValuesJsonFileContent = File.ReadAllText(criteriaValuesJsonPath);
                criteriaValuesFromCache = JsonConvert.DeserializeObject<Dictionary<int, List<string>>>(criteriaValuesJsonFileContent);
            }
            catch (Exception e)
            {
                // Keep in mind that cached values may not be deleted if the exception is raised in this try block, and therefore remain out of date
                logger.LogWarning("Can't retrieve cached criteria values: " + e.Message);
            }

            return criteriaValuesFromCache;
        }

        /// <summary>
        /// Performs a POST request to the server with the gathered criteria values.
        /// </summary>
        /// <param name="srvConnectionId">The server connection ID.</param>
        /// <param name="criteriaValues">The list of dictionaries containing the criteria values.</param>
        /// <returns>The HTTP response message.</returns>
        private HttpResponseMessage? PostCriteriaValues(string srvConnectionId, Dictionary<int, List<string>> criteriaValues)
        {
            var postUrl = ressourceHelper.GetSetCriteriaValuesUrl(srvConnectionId);
            var settings = new JsonSerializerSettings
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                ContractResolver = new DictionaryAsArrayResolver()
            };
            var postJsonBody = JsonConvert.SerializeObject(criteriaValues, settings);
            var stringContent = new StringContent(postJsonBody, Encoding.UTF8, "application/json");

            logger.LogInformation("Post query to url " + postUrl + " with content\n " + postJsonBody);
            return httpRequestHelper.PostAsync(postUrl, stringContent, 30, 60000).Result;
        }

        /// <summary>
        /// Compares the current criteria values with a cache to determine if they are different.
        /// </summary>
        /// <param name="left">The first dictionary to compare.</param>
        /// <param name="right">The second dictionary to compare.</param>
        /// <returns>True if the criteria values are different, false otherwise.</returns>
        private bool IsDifferentFrom(Dictionary<int, List<string>> left, Dictionary<int, List<string>>? right)
        {
            if (right == null) return true;
            if (left.Keys.Except(right.Keys).Any() || right.Keys.Except(left.Keys).Any()) return true;
            foreach (var key in left.Keys)
            {
                if (left[key].Except(right[key]).Any() || right[key].Except(left[key]).Any()) return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the path to the json file containing the last criteria values, as well as the 'last command launched' date.
        /// If the cache folder doesn't exist, it will be created.
        /// </summary>
        /// <returns>the json path</returns>
        private string GetCriteriaValuesJsonPath()
        {
            var cacheFolderPath = pathsHelper.CacheFolderPath();
            if (!Directory.Exists(cacheFolderPath))
            {
                Directory.CreateDirectory(cacheFolderPath);
                logger.LogInformation("Directory " + cacheFolderPath + " created");
            }

            return Path.Combine(cacheFolderPath, "CriteriaValues.json");
        }

        /// <summary>
        /// Delete all unused script file.
        /// </summary>
        /// <param name="usedIds">Ids of scripts currently used</param>
        private void DeleteUnusedScriptFiles(List<int> usedIds)
        {
            try
            {
                logger.LogInformation("Deleting unused scripts");
                string folderPath = pathsHelper.GetFolder(".ps1");
                string filter = "*.ps1";
                var unusedFiles = Directory.GetFiles(folderPath, filter).Where(file =>
                {
                    bool parsed = int.TryParse(Path.GetFileNameWithoutExtension(file), out int id);
                    return !parsed || !usedIds.Contains(id);
                });

                foreach (var unusedFile in unusedFiles)
                {
                    try
                    {
                        File.Delete(unusedFile);
                        logger.LogInformation("File deleted : " + unusedFile);
                    }
                    catch (Exception e)
                    {
                        logger.LogInformation("Can't delete file " + unusedFile + " : " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogError("Error while deleting unused script files : " + e.Message);
            }
        }

        /// <summary>
        /// Downloads scripts if they are not already stored on the device.
        /// </summary>
        /// <returns>
        /// The scripts for the server to get the criteria values.
        /// </returns>
        private async Task<Dictionary<int, List<string>>> GetCriteriaValuesFromScriptsAsync(string serverUrl, string criteriaUrl, List<int> criteriaIds)
        {
            // execute scripts to compute criteria hash
            var criteriaValues = new Dictionary<int, List<string>>();

            string criterionUrl = criteriaUrl.Split('?').FirstOrDefault();
            if (!string.IsNullOrEmpty(criterionUrl))
            {
                foreach (int id in criteriaIds)
                {
                    string url = $"{serverUrl}{criterionUrl}/{id}?companyIdentifier={configuration.CompanyIdentifier.ToLowerInvariant()}";
                    string fileStampWithExt = $"{id}.ps1";

                    string filePath = await httpRequestHelper.TryDownloadAsync(url, fileStampWithExt, "text/plain");

                    var hashValues = await scriptHelper.Execute(filePath);
                    if (hashValues.Any())
                    {
                        criteriaValues.Add(id, hashValues);
                    }
                }
            }
            else
            {
                logger.LogWarning("No valid criterion url found on criteria url : " + criteriaUrl);
            }

            return criteriaValues;
        }
    }
}
