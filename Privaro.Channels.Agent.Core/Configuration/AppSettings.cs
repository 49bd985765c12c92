namespace Privaro.Channels.Agent.Configuration
{
    /// <summary>
    /// The content of appsettings.json, shared by the agent and the service.
    /// Timeouts and delays are in milliseconds.
    /// </summary>
    public class AppSettings
    {
        public string SseServerUrl { get; set; }
        public string ResourcesServerUrl { get; set; }
        public string RequestCacheLevel { get; set; }
        public int WebRequestTimeout { get; set; }
        public int SseRequestTimeout { get; set; }
        public int ReconnectDelay { get; set; }
        public string CompanyIdentifier { get; set; }
        public string SecretKey { get; set; }
    }
}
