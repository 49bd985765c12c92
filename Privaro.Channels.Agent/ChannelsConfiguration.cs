/*
 * Reads the agent's settings from an appSettings-style XML file under the common application data
 * folder and exposes them as lazily cached static properties. Each property reads the file through
 * GetValue on first access and falls back to a built-in default when the value is missing or
 * cannot be parsed. Most properties then keep the result for the life of the process, so later
 * edits to the file are not seen. Every folder path is derived from ProgramDataFolderPath. The
 * server URL settings treat the special value DEFAULT_SAAS the same as an empty value.
 */
using System;

using System.IO;
using System.Net.Cache;
using System.Xml;

using NLog;

namespace Privaro.Channels.Agent
{

    public static class ChannelsConfiguration
    {
        /// <summary>
        /// Keys matched against the key attribute of add elements under appSettings.
        /// </summary>
        private const string SSESERVERURL = "SseServerUrl";
        private const string RESOURCESSERVERURL = "ResourcesServerUrl";
        private const string REQUESTCACHELEVEL = "RequestCacheLevel";
        private const string WEBREQUESTTIMEOUT = "WebRequestTimeout";
        private const string RECONNECTDELAY = "ReconnectDelay";
        private const string COMPANYIDENTIFIER = "CompanyIdentifier";
        private const string SECRETKEY = "SecretKey";

        /// <summary>
        /// Milliseconds: 300000 is five minutes and 5000 is five seconds, as the log messages below
        /// print them.
        /// </summary>
        private const int DEFAULTWEBREQUESTTIMEOUT = 300000;
        private const int DEFAULTRECONNECTDELAY = 5000;
        private const string DEFAULTSSEURL = "https://server.example";
        private const string DEFAULTRESOURCESURL = "https://cdn.server.example";
        private const string DEFAULTSAAS = "DEFAULT_SAAS";

        /// <summary>
        /// Cache fields where null means not yet read. The nullable value types let an int or enum
        /// tell "unread" apart from a real value.
        /// </summary>
        private static string sseServerUrl;
        private static string resourcesServerUrl;
        private static RequestCacheLevel? requestCacheLevel;
        private static int? webRequestTimeout;
        private static int? reconnectDelay;
        private static string companyIdentifier;
        private static string secretKey;

        public static Logger Logger => LogManager.GetCurrentClassLogger();

        #region Folder and file paths

        /// <summary>
        /// Recomputed on every access and built with a backslash separator, so it produces a
        /// Windows-style path.
        /// </summary>
        public static string ProgramDataFolderPath => $@"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\Privaro\Channels Agent";

        public static string ImagesFolderPath => Path.Combine(ProgramDataFolderPath, "Images");

        public static string XmlFolderPath => Path.Combine(ProgramDataFolderPath, "Xml");

        public static string ScriptsFolderPath => Path.Combine(ProgramDataFolderPath, "Scripts");

        public static string CacheFolderPath => Path.Combine(ProgramDataFolderPath, "Cache");

        public static string BackupFolderPath => Path.Combine(ProgramDataFolderPath, "Backup");

        public static string TestsFolderPath => Path.Combine(ProgramDataFolderPath, "Tests");

        public static string ConfigPath => Path.Combine(ProgramDataFolderPath, "Channels.config");

        #endregion

        #region Configuration

        /// <summary>
        /// Loads and parses the whole file on every call. Returns null when the file is missing,
        /// fails to load, or has no matching key, and logs the first two cases as errors. The key
        /// is placed into the XPath unescaped, so it must not contain a single quote.
        /// </summary>
        private static string GetValue(string key)
        {
            string value = null;

            if (File.Exists(ConfigPath))
            {
                XmlDocument xml = new XmlDocument();
                try
                {
                    xml.Load(ConfigPath);
                    var node = xml.SelectSingleNode($"//appSettings/add[@key='{key}']/@value");
                    if (node != null) value = node.Value;
                }
                catch (Exception e)
                {
                    Logger.Error($"Error while loading ConfigFile {ConfigPath} : {e}");
                }
            }
            else
            {
                Logger.Error("ConfigFile not found " + ConfigPath);
            }

            return value;
        }

        public static string SseServerUrl
        {
            get
            {
                // A null check is enough because the resolved value is never null, so the file is
                // read at most once for this setting.
                if (sseServerUrl == null)
                {
                    string value = GetValue(SSESERVERURL);
                    // The comparison ignores case, so "default_saas" also selects the built-in
                    // URL.
                    sseServerUrl = string.IsNullOrEmpty(value) || value.ToUpperInvariant() == DEFAULTSAAS ? DEFAULTSSEURL : value;
                }

                return sseServerUrl;
            }
        }

        public static string ResourcesServerUrl
        {
            get
            {
                if (resourcesServerUrl == null)
                {
                    string value = GetValue(RESOURCESSERVERURL);
                    // Worked cases: an empty setting while the SSE URL is the default gives the
                    // default resources URL; an empty setting with a custom SSE URL falls back to
                    // that SSE URL; any other non-empty value is used as is.
                    if (string.IsNullOrEmpty(value) || value.ToUpperInvariant() == DEFAULTSAAS)
                    {
                        if (SseServerUrl == DEFAULTSSEURL)
                        {
                            resourcesServerUrl = DEFAULTRESOURCESURL;
                            return resourcesServerUrl;
                        }
                        value = null;
                    }
                    resourcesServerUrl = value != null ? value : SseServerUrl;
                }

                return resourcesServerUrl;
            }
        }

        /// <summary>
        /// Parses once and stores the result in the nullable field. GetValueOrDefault never falls
        /// to its default, because the field is assigned just before it.
        /// </summary>
        public static RequestCacheLevel RequestCacheLevel => (requestCacheLevel ?? (requestCacheLevel = GetRequestCacheLevel())).GetValueOrDefault();

        private static RequestCacheLevel GetRequestCacheLevel()
        {
            string value = GetValue(REQUESTCACHELEVEL);

            // This overload of Enum.TryParse is case-sensitive and also accepts numeric strings. A
            // missing key (null) fails to parse and falls back to Default.
            if (!Enum.TryParse(value, out RequestCacheLevel result))
            {
                result = RequestCacheLevel.Default;

                Logger.Warn("Unknown RequestCacheLevel: " + value);
                Logger.Info($"Default cache level will be used: {result}");
            }

            return result;
        }

        public static int WebRequestTimeout => (webRequestTimeout ?? (webRequestTimeout = GetWebRequestTimeout())).GetValueOrDefault();

        private static int GetWebRequestTimeout()
        {
            string value = GetValue(WEBREQUESTTIMEOUT);

            // Any non-integer, including a missing key, gives 300000 ms. Zero or negative integers
            // parse and are kept as they are.
            if (!int.TryParse(value, out int result))
            {
                result = DEFAULTWEBREQUESTTIMEOUT;

                Logger.Error("WebRequestTimeout parameter is not an integer: " + value);
                // Integer division: 300000 / 60 / 1000 logs 5.
                Logger.Info($"Default timeout will be used: {result / 60 / 1000}mns");
            }

            return result;
        }

        public static int ReconnectDelay => (reconnectDelay ?? (reconnectDelay = GetReconnectDelay())).GetValueOrDefault();

        private static int GetReconnectDelay()
        {
            string value = GetValue(RECONNECTDELAY);

            if (!int.TryParse(value, out int result))
            {
                result = DEFAULTRECONNECTDELAY;

                Logger.Error("ReconnectDelay parameter is not an integer: " + value);
                // Integer division: 5000 / 1000 logs 5.
                Logger.Info($"Default reconnect delay will be used: {result / 1000}s");
            }

            return result;
        }

        /// <summary>
        /// A null from GetValue is not cached, so a missing key makes this property and SecretKey
        /// reread the file on every access.
        /// </summary>
        public static string CompanyIdentifier => companyIdentifier ?? (companyIdentifier = GetValue(COMPANYIDENTIFIER));

        public static string SecretKey => secretKey ?? (secretKey = GetValue(SECRETKEY));

        #endregion
    }
}
