// Replacement for the LaunchDarkly.EventSource package (not served): the connection settings and
// their builder.
using System;
using System.Net.Http;

namespace LaunchDarkly.EventSource
{
    public sealed class Configuration
    {
        public Uri Uri { get; private set; }
        public HttpClient HttpClient { get; private set; }
        public HttpMessageHandler HttpMessageHandler { get; private set; }
        /// <summary>No data for this long ends the stream; zero or less waits forever.</summary>
        public TimeSpan ReadTimeout { get; private set; } = TimeSpan.FromMinutes(5);
        public TimeSpan InitialRetryDelay { get; private set; } = TimeSpan.FromSeconds(1);
        public TimeSpan MaxRetryDelay { get; private set; } = TimeSpan.FromSeconds(30);

        public static ConfigurationBuilder Builder(Uri uri)
        {
            return new ConfigurationBuilder(uri ?? throw new ArgumentNullException(nameof(uri)));
        }

        public sealed class ConfigurationBuilder
        {
            private readonly Configuration configuration = new Configuration();

            internal ConfigurationBuilder(Uri uri)
            {
                configuration.Uri = uri;
            }

            public ConfigurationBuilder HttpClient(HttpClient client) { configuration.HttpClient = client; return this; }
            public ConfigurationBuilder HttpMessageHandler(HttpMessageHandler handler) { configuration.HttpMessageHandler = handler; return this; }
            public ConfigurationBuilder ReadTimeout(TimeSpan timeout) { configuration.ReadTimeout = timeout; return this; }
            public ConfigurationBuilder InitialRetryDelay(TimeSpan delay) { configuration.InitialRetryDelay = delay; return this; }
            public ConfigurationBuilder MaxRetryDelay(TimeSpan delay) { configuration.MaxRetryDelay = delay; return this; }

            /// <summary>
            /// Returns the builder's own object, so later builder calls alter it; the package
            /// builds a separate one.
            /// </summary>
            public Configuration Build() => configuration;
        }
    }
}
