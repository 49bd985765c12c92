using Microsoft.IdentityModel.Tokens;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Privaro.Channels.Agent.Core;
using Privaro.Channels.Agent.Helpers;
using Privaro.Channels.Business.Enums;

namespace Privaro.Channels.Agent
{
    public static class Utils
    {
        /// <summary>
        /// Every request on this shared client passes through JwtTokenHeaderHandler. The timeout
        /// applies to each single attempt in RetryAsync, and an expiry surfaces there as a
        /// TaskCanceledException.
        /// </summary>
        public static readonly HttpClient HttpClient = new HttpClient(new JwtTokenHeaderHandler())
        {
            Timeout = TimeSpan.FromMilliseconds(ChannelsConfiguration.WebRequestTimeout)
        };
        /// <summary>
        /// GetCurrentClassLogger runs again on every access of this property.
        /// </summary>
        public static Logger Logger => LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Maps an extension, with its leading dot as Path.GetExtension returns it, to a folder.
        /// Unknown or empty extensions fall back to ProgramDataFolderPath. The input is lowercased,
        /// so a case label matches only if its constant is lowercase. A null argument throws.
        /// </summary>
        public static string GetFolder(string fileExtension)
        {
            string folder = ChannelsConfiguration.ProgramDataFolderPath;
            switch (fileExtension.ToLower())
            {
                case Constants.XmlExtension:
                    folder = ChannelsConfiguration.XmlFolderPath;
                    break;
                case Constants.ScriptExtension:
                case Constants.JsonExtension:
                    folder = ChannelsConfiguration.ScriptsFolderPath;
                    break;
                case Constants.JpgExtension:
                case Constants.PngExtension:
                case Constants.JpegExtension:
                    folder = ChannelsConfiguration.ImagesFolderPath;
                    break;
            }
            return folder;
        }

        public static string GetFileNameFromUri(string uri, string baseFileName)
        {
            var fileName = Path.GetFileName(new Uri(uri).LocalPath);
            if (string.IsNullOrEmpty(Path.GetExtension(fileName)))
            {
                fileName += $@"_{baseFileName}";
            }
            return fileName;
        }
        
        /// <summary>
        /// Never throws. Any failure is logged and gives false. filePath stays the original fileUri
        /// when the URI is invalid or not http(s), and is otherwise the local target path.
        /// </summary>
        public static async Task<(bool success, string filePath)> TryDownloadAsync(string fileUri, string fileName = "", RequestCacheLevel? cacheLevel = null)
        {
            string filePath = fileUri;
            var downloaded = false;

            Logger.Info($"Start downloading the file {fileUri}");
            try
            {
                if (Uri.TryCreate(fileUri, UriKind.Absolute, out Uri uri))
                {
                    if (IsUriShemeHttp(uri))
                    {
                        using (var web = new CustomWebClient(cacheLevel))
                        {
                            // With no fileName given, the local name is the last segment of the
                            // URI path.
                            filePath = GetFilePath(fileName, uri.LocalPath);
                            var download = true;
                            if (File.Exists(filePath))
                            {
                                try
                                {
                                    File.Delete(filePath);
                                    Logger.Info($"File {filePath} deleted");

                                } catch (Exception e) {
                                    // The file could not be removed, so the old copy stays in
                                    // place and is reported as a successful download.
                                    download = false;
                                    downloaded = true;
                                    Logger.Warn($"Failed to delete {filePath}: {e.Message}");
                                    Logger.Warn("The previous one will be used");
                                }
                            }
                            if (download)
                            {
                                // If this fails after the delete above, no file is left and false
                                // is returned.
                                await web.DownloadFileAsync(uri, filePath);
								downloaded = true;
                                Logger.Info($"File {filePath} downloaded");
                            }
                        }
                    }
                    else
                    {
                        Logger.Error($"{fileUri} is not an Http scheme");
                    }
                }
                else
                {
                    Logger.Error($"Failed to create the URI {fileUri}");
                }                                   
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            Logger.Info("End of download");  
            return (downloaded, filePath);
        }

        /// <summary>
        /// An empty fileName takes the last segment of basePath: "" with "/img/a.PNG" gives "a.PNG"
        /// in the images folder. The folder is created when missing.
        /// </summary>
        public static string GetFilePath(string fileName, string basePath = "")
        {
            string name = string.IsNullOrEmpty(fileName) ? Path.GetFileName(basePath) : fileName;
            string folder = GetFolder(Path.GetExtension(name).ToLower());
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
                Logger.Info($"Directory {folder} has been created");
            }
            return Path.Combine(folder, name);
        }

        public static bool IsUriShemeHttp(Uri uri)
        {
            if (uri == null)
            {
                return false;
            }
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// The 64-bit view keeps a 32-bit process from being redirected to WOW6432Node. The key is
        /// opened writable and created when absent, which needs write access to HKLM or it throws.
        /// The caller owns the returned key and must dispose it.
        /// </summary>
        public static RegistryKey GetPersonalisationCSPKey()
        {
            var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            var personalisationCsp = hklm.OpenSubKey(PERSONALISATION_CSP_KEY, true);
            if (personalisationCsp == null)
            {
                personalisationCsp = hklm.CreateSubKey(PERSONALISATION_CSP_KEY, true);
            }
            return personalisationCsp;
        }
        
        /// <summary>
        /// One cache folder per domain and user, created on first use.
        /// </summary>
        public static string GetCriteriaValuesJsonPath(string domainName, string userName)
        {
            var userCachePath = Path.Combine(ChannelsConfiguration.CacheFolderPath, domainName, userName);
            if (!Directory.Exists(userCachePath))
            {
                Directory.CreateDirectory(userCachePath);
                Logger.Info($"Directory {userCachePath} created");
            }
            return Path.Combine(userCachePath, $"{Constants.CriteriaValuesFileName}{Constants.JsonExtension}");
        }
        /// <summary>
        /// Gives null when every attempt fails or the final status is not a success. Malformed JSON
        /// throws from JsonConvert.
        /// </summary>
        public static async Task<T> GetFromServerAsync<T>(string uri) where T : class
        {
            T result = null;
            HttpResponseMessage response = await GetAsync(uri);
            if (response != null && response.IsSuccessStatusCode)
            {
                result = JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }
            return result;
        }

        /// <summary>
        /// One backup folder per domain and user, created on first use.
        /// </summary>
        public static string GetUserConfigBackupFilePath(string domaineName, string userName)
        {
            var userBackupPath = Path.Combine(ChannelsConfiguration.BackupFolderPath, domaineName, userName);

            if (!Directory.Exists(userBackupPath))
            {
                Directory.CreateDirectory(userBackupPath);
            }
            return Path.Combine(userBackupPath, $"{Constants.UserConfigBackupFileName}{Constants.IniExtension}");
        }

        /// <summary>
        /// Built on first use and after expiry, then reused. With the handler's default of 60
        /// minutes, a header is reused for 59 minutes.
        /// </summary>
        internal static AuthenticationHeaderValue Authorization
        {
            get
            {
                // The field is read once so the check and the return use the same value.
                var headerValue = authenticationHeaderValue;
                if (null == headerValue || DateTime.UtcNow >= authenticationHeaderValueValidTo)
                {
                    headerValue = GetAuthenticationHeaderValue();
                    authenticationHeaderValue = headerValue;
                    // The token lasts the handler's default lifetime; a new one is made a minute before it ends
                    authenticationHeaderValueValidTo = DateTime.UtcNow.AddMinutes(JwtSecurityTokenHandler.DefaultTokenLifetimeInMinutes - 1);
                }

                return headerValue;
            }
        }

        /// <summary>
        /// No Expires is set, so the handler stamps the token with its default lifetime, which the
        /// cache in Authorization relies on. A null claim value makes the Claim constructor throw.
        /// ASCII encoding turns any non-ASCII character of the secret into '?'.
        /// </summary>
        private static AuthenticationHeaderValue GetAuthenticationHeaderValue()
        {
            Logger.Info($"Generating security token with" +
                         $" DomainName: {UserSettings.DomainName}" +
                         $", UserName: {UserSettings.UserName}" +
                         $", Version: {UserSettings.Version}" +
                         $", TimeZone: {UserSettings.TimeZone}"
            );

            var tokenHandler = new JwtSecurityTokenHandler();
            var timeZone = Session.GetTimeZone();
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[] {
                    new Claim("company_identifier", ChannelsConfiguration.CompanyIdentifier),
                    new Claim("domain_name", UserSettings.DomainName),
                    new Claim("version", UserSettings.Version),
                    new Claim(ClaimTypes.Name, UserSettings.UserName),
                    new Claim("timezone", timeZone),                    
                }),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.ASCII.GetBytes(ChannelsConfiguration.SecretKey)), SecurityAlgorithms.HmacSha256Signature),
            };
            var token = tokenHandler.CreateToken(tokenDescriptor);
            
            Logger.Info("Security token generated");
            return new AuthenticationHeaderValue(AUTHENTICATIONSCHEME, tokenHandler.WriteToken(token));
        }
        
        private static string GetRootResourcesUrl()
        {
            // The result ends with a slash and the URL builders below append relative segments, so
            // ResourcesServerUrl must not end with one.
            return $"{ChannelsConfiguration.ResourcesServerUrl}" + @"/resources/api/v1/";
        }

        public static string GetSseConnectionUrl(string domainName, string userName)
        {
            // Domain and user names are escaped, so characters such as '&' or '\' stay inside
            // their parameter.
            return ($@"{ChannelsConfiguration.SseServerUrl}" + @"/sse/api/v2/sse?domainName=" + Uri.EscapeDataString(domainName) + @"&userName=" + Uri.EscapeDataString(userName));
                    
        }
        public static string GetSetCriteriaValuesUrl(string srvConnectionId)
        {
            return $"{GetRootResourcesUrl()}agent/{srvConnectionId}/setcriteriavalues";
        }

        public static string GetAckCriteriaValuesUrl(string srvConnectionId)
        {
            return $"{GetRootResourcesUrl()}agent/{srvConnectionId}/ackcriteriavalues";
        }
        public static string GetAckNotificationsMessagesUrl(AckMessageType ackType = AckMessageType.DELIVERY)
        {
            // The ack type goes out as its numeric enum value.
            return $"{GetRootResourcesUrl()}notifications-messages/ack?type={(int)ackType}";
        }
        public static string GetAckAlertsMessagesUrl(AckMessageType ackType = AckMessageType.DELIVERY)
        {
            return $"{GetRootResourcesUrl()}alerts-messages/ack?type={(int)ackType}";
        }        
        /// <summary>
        /// Only a missing response (any exception) or a 503 is retried; every other status is
        /// returned at once. A null result means every attempt threw. The do-while always makes at
        /// least one attempt. For example, 3 attempts with 2000 ms make up to three calls and wait
        /// twice.
        /// </summary>
        public static async Task<HttpResponseMessage> RetryAsync(Func<Task<HttpResponseMessage>> func, string requestUri, int maxNbOfAttempts = Constants.MaxNbOfRequestAttempts, int millisecondsDelay = Constants.RetryTimeout)
        {
            var nbOfAttempts = 0;
            HttpResponseMessage response = null;

            bool retry;
            do
            {
                try
                {
                    Logger.Info($"Attempt #{++nbOfAttempts} to query url {requestUri}");
                    response = await func();
                }
                catch (TaskCanceledException ex)
                {
                    Logger.Warn(ex.CancellationToken.IsCancellationRequested
                        ? $"Task cancelled for unknown reason : {ex.Message} inner : {ex.InnerException?.Message} - url {requestUri}"
                        : $"Task cancelled because of timeout : {ex.Message}  inner : {ex.InnerException?.Message} - url {requestUri}");
                }
                catch (Exception e)
                {
                    Logger.Info(e);
                }
                finally
                {
                    retry = response == null || response.StatusCode == HttpStatusCode.ServiceUnavailable;
                    if (retry)
                    {
                        Logger.Info($"Failed to query url {requestUri} with code {(int?)response?.StatusCode} : {response?.StatusCode}");
                        // On the last attempt the failed response is kept and returned undisposed,
                        // so the caller owns it.
                        if (nbOfAttempts < maxNbOfAttempts)
                        {
                            Logger.Info($"New attempt in {millisecondsDelay / 1000}s ...");
                            // The rejected response is released before the wait so its connection
                            // is freed.
                            response?.Dispose();
                            response = null;
                            await Task.Delay(millisecondsDelay);
                        }
                    }
                }
            } while ((nbOfAttempts < maxNbOfAttempts) && retry);

            return response;
        }

        /// <summary>
        /// The same content object is sent on every attempt.
        /// </summary>
        public static async Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content, int maxNbOfAttempts = Constants.MaxNbOfRequestAttempts, int millisecondsDelay = Constants.RetryTimeout)
        {
            Func<Task<HttpResponseMessage>> func = async () =>
            {
                return await HttpClient.PostAsync(requestUri, content);
            };

            return await RetryAsync(func, requestUri, maxNbOfAttempts, millisecondsDelay);
        }

        public static async Task<HttpResponseMessage> GetAsync(string requestUri, int maxNbOfAttempts = Constants.MaxNbOfRequestAttempts, int millisecondsDelay = Constants.RetryTimeout)
        {
            Func<Task<HttpResponseMessage>> func = async () =>
            {
                return await HttpClient.GetAsync(requestUri);
            };

            return await RetryAsync(func, requestUri, maxNbOfAttempts, millisecondsDelay);
        }

        public static string GetAgentAlertPath()
        {
            // If the key is missing, GetValue gives null and Path.Combine throws. If only the
            // value is missing, the result is a bare relative "ChannelsAgentAlerts.exe".
            var flavorPath = (string)Registry.GetValue(CHANNELS_AGENT_KEY, "InstallPath", string.Empty);
            Logger.Info("ChannelsAgentAlerts.exe path: " + flavorPath);
            return Path.Combine(flavorPath, "ChannelsAgentAlerts.exe");
        }

        private const string CHANNELS_AGENT_KEY = "HKEY_LOCAL_MACHINE\\Software\\Privaro\\Channels Agent";
        private const string PERSONALISATION_CSP_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\PersonalizationCSP";
        private const string AUTHENTICATIONSCHEME = "Bearer";
        private static AuthenticationHeaderValue authenticationHeaderValue = null;
        private static DateTime authenticationHeaderValueValidTo;
    }
}
