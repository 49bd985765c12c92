using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NetCore.AutoRegisterDi;
using Privaro.Channels.Agent.Core.Helpers;

namespace Privaro.Channels.Agent.Core.Extensions
{
    public static class ServiceCollectionExtension
    {
        /// <summary>
        /// Registers the core helpers, then every public class of the core and of the calling
        /// program under its interfaces ([RegisterAsSingleton]/[RegisterAsTransient] set the
        /// lifetime). Hosted services, logger providers and host lifetimes are left to the program,
        /// and models (data, not services) are not registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IServiceCollection AddDependencies(this IServiceCollection services)
        {
            var callingAssembly = Assembly.GetCallingAssembly();

            services.AddSingleton<IUserPrincipalNameCacheHelper, UserPrincipalNameCacheHelper>();

            services.RegisterAssemblyPublicNonGenericClasses(typeof(ServiceCollectionExtension).Assembly, callingAssembly)
                .Where(type => type.Namespace?.EndsWith(".Models") != true
                    && !typeof(IHostedService).IsAssignableFrom(type)
                    && !typeof(ILoggerProvider).IsAssignableFrom(type)
                    && !typeof(IHostLifetime).IsAssignableFrom(type)
                    && type != typeof(UserPrincipalNameCacheHelper))
                .AsPublicImplementedInterfaces();

            return services;
        }
    }
}
