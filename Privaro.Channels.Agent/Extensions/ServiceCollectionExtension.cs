/*
 * Registers the agent's services: AppSettings bound to the whole configuration, the Core
 * registrations, and the named HTTP client with its helpers. The client gets its timeout from the
 * "WebRequestTimeout" setting and a proxy-aware primary handler. Its delegating handler,
 * JwtTokenHeaderHandler, is built from the response listener, the user settings and the SSE
 * helper. AddDependencies calls AddHttpClients, so calling that method as well would register
 * everything twice.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Privaro.Channels.Agent.Configuration;
using Privaro.Channels.Agent.Core.Enums;
using Privaro.Channels.Agent.Core.Settings;
using Privaro.Channels.Agent.Helpers;

namespace Privaro.Channels.Agent.Extensions
{
    public static class ServiceCollectionExtension
    {
        /// <summary>
        /// Extension method to add the dependencies of the services
        /// </summary>
        public static void AddDependencies(this IServiceCollection services,
            IConfiguration configuration)
        {
            services.Configure<AppSettings>(configuration);

            Core.Extensions.ServiceCollectionExtension.AddDependencies(services);
            AddHttpClients(services);
        }

        /// <summary>
        /// Extension method to add the dependencies of the HTTP clients
        /// </summary>
        public static void AddHttpClients(this IServiceCollection services)
        {
            // IUserSettings is a singleton, so every SseHelper instance reads the same settings.
            // The transient helpers below are created anew for each resolution.
            services.AddSingleton<IUserSettings, UserSettings>();
            services.AddTransient<IHttpProxyHandlerHelper, HttpProxyHandlerHelper>();
            services.AddTransient<ISseHelper, SseHelper>();
            services.AddTransient<IHttpResponseListener, HttpResponseListener>();
            // A factory is used so that each JwtTokenHeaderHandler gets its dependencies from the
            // container, including its own transient ISseHelper and token cache.
            services.AddTransient(serviceProvider =>
            {
                var sseHelper = serviceProvider.GetRequiredService<ISseHelper>();
                var userSettings = serviceProvider.GetRequiredService<IUserSettings>();
                return new JwtTokenHeaderHandler(serviceProvider.GetRequiredService<IHttpResponseListener>(), userSettings, sseHelper);
            });

            static HttpMessageHandler ConfigurePrimaryHttpMessageHandler(IServiceProvider serviceProvider) =>
                serviceProvider.GetRequiredService<IHttpProxyHandlerHelper>().GetHandlerWithProxy();
       
            services.AddHttpClient(HttpClients.HttpClientName, (serviceProvider, httpClient) =>
            {
                // A missing, unparsable or non-positive setting leaves 0, which selects the 300000
                // ms (5-minute) default. A setting of "30000" gives 30 seconds.
                double timeout = 0;
                double.TryParse(serviceProvider.GetRequiredService<IConfiguration>()["WebRequestTimeout"], out timeout);

                httpClient.Timeout = TimeSpan.FromMilliseconds(timeout > 0 ? timeout : 300000);
            }).ConfigurePrimaryHttpMessageHandler(ConfigurePrimaryHttpMessageHandler)
                .AddHttpMessageHandler<JwtTokenHeaderHandler>();
        }

    }
}
