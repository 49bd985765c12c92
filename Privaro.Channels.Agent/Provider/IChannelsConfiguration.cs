/*
 * Supplies company id, server URLs, the signing secret, cache level, reconnect delay and request
 * timeouts; timeout units are set by the implementation.
 */
using System.Net.Cache;

namespace Privaro.Channels.Agent.Provider
{
    // A wrapper interface for interacting with application configuration settings.
    public interface IChannelsConfiguration
    {
        string CompanyIdentifier { get; }
        int ReconnectDelay { get; }
        RequestCacheLevel RequestCacheLevel { get; }
        string ResourcesServerUrl { get; }
        string SecretKey { get; }
        int SseRequestTimeout { get; }
        string SseServerUrl { get; }
        int WebRequestTimeout { get; }
    }
}
