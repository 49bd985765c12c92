namespace Privaro.Channels.Agent.Core.Enums
{
    /// <summary>
    /// Names of the HTTP clients registered with the client factory.
    /// </summary>
    public static class HttpClients
    {
        public const string HttpClientName = "ChannelsHttpClient";
    }
}
