using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Net.Cache;
using Privaro.Channels.Agent.Configuration;

namespace Privaro.Channels.Agent.Provider
{
    /// <summary>
    /// Wraps AppSettings, applying defaults and resolving each URL once, then caching it.
    /// </summary>
    public class ChannelsConfiguration : IChannelsConfiguration
    {
        readonly AppSettings appsettings;
        readonly ILogger<ChannelsConfiguration> logger;

        const string DEFAULTSSEURL = "https://sse-server.example";
        const string DEFAULTRESOURCESURL = "https://cdn.sse-server.example";
        const string DEFAULTSAAS = "DEFAULT_SAAS";

        private string? sseServerUrl;
        private string? resourcesServerUrl;
        private RequestCacheLevel? requestCacheLevel;

        public string SseServerUrl
        {
            get
            {
                if (sseServerUrl == null)
                {
                    string tmpSseServerUrl = appsettings.SseServerUrl;
                    // An empty value or "DEFAULT_SAAS" in any case falls back to the built-in
                    // server URL.
                    sseServerUrl = string.IsNullOrEmpty(tmpSseServerUrl) || tmpSseServerUrl.ToUpperInvariant() == DEFAULTSAAS
                                ? DEFAULTSSEURL
                                : tmpSseServerUrl;
                }
                return sseServerUrl;
            }
        }

        public string ResourcesServerUrl
        {
            get
            {
                if (resourcesServerUrl == null)
                {
                    string? tmpResourcesServerUrl = appsettings.ResourcesServerUrl;
                    // The resources default applies only when the SSE URL is itself the default;
                    // otherwise an empty or default value means the resources are served by the SSE server.
                    if ((string.IsNullOrEmpty(tmpResourcesServerUrl) || tmpResourcesServerUrl.ToUpperInvariant() == DEFAULTSAAS) && SseServerUrl == DEFAULTSSEURL)
                        resourcesServerUrl = DEFAULTRESOURCESURL;
                    else
                        resourcesServerUrl = string.IsNullOrEmpty(tmpResourcesServerUrl) || tmpResourcesServerUrl.ToUpperInvariant() == DEFAULTSAAS ? SseServerUrl : tmpResourcesServerUrl;
                }
                return resourcesServerUrl;
            }
        }

        public RequestCacheLevel RequestCacheLevel
        {
            get
            {
                if (requestCacheLevel == null)
                {
                    string value = appsettings.RequestCacheLevel;
                    // Parsing is case sensitive and also accepts numeric strings, so "5" maps to
                    // an enum value.
                    if (!Enum.TryParse(value, out RequestCacheLevel resolvedValue))
                    {
                        requestCacheLevel = RequestCacheLevel.Default;
                        logger.LogWarning("Unknown RequestCacheLevel: {value}", value);
                        // resolvedValue is the zero value after a failed parse, so this logs that
                        // value rather than the one stored above.
                        logger.LogInformation("Default cache level will be used: {level}", resolvedValue);
                    }
                    else
                    {
                        requestCacheLevel = resolvedValue;
                    }
                }
                return requestCacheLevel.Value;
            }
        }

        /// <summary>
        /// Délai d'expiration d'une requête HTTP en millisecondes
        /// </summary>
        public int WebRequestTimeout
        {
            get
            {
                return appsettings.WebRequestTimeout;
            }
        }

        /// <summary>
        /// Délai d'expiration d'une requête HTTP permettant d'établir une connexion SSE en millisecondes (2 minutes minimum)
        /// </summary>
        public int SseRequestTimeout
        {
            get
            {
                // Values below two minutes are raised to 120000 ms; for example 30000 becomes
                // 120000.
                return appsettings.SseRequestTimeout >= 120000 ?
                    appsettings.SseRequestTimeout :
                    120000;
            }
        }

        /// <summary>
        /// Délai avant reconnexion automatique lors d'une perte de connexion SSE en millisecondes
        /// </summary>
        public int ReconnectDelay
        {
            get
            {
                return appsettings.ReconnectDelay;
            }
        }
      
        /// <summary>
        /// Identifiant numérique de la Company (optionnel)
        /// </summary>
        public string CompanyIdentifier
        {
            get
            {
                return appsettings.CompanyIdentifier;
            }
        }

        /// <summary>
        /// Identifiant unique de connexion au serveur SSE de l'entreprise de l'utilisateur
        /// </summary>
        public string SecretKey
        {
            get
            {
                return appsettings.SecretKey;
            }
        }

        public ChannelsConfiguration(IOptions<AppSettings> appsettings, ILogger<ChannelsConfiguration> logger)
        {
            this.appsettings = appsettings.Value;
            this.logger = logger;
        }
    }
}
