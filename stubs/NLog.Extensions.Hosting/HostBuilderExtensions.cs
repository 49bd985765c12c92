// Replacement for the NLog.Extensions.Hosting package (not served): UseNLog hands on to
// NLog.Extensions.Logging's AddNLog.
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;

namespace NLog.Extensions.Hosting
{
    public static class HostBuilderExtensions
    {
        public static IHostBuilder UseNLog(this IHostBuilder builder)
        {
            return builder.ConfigureLogging(logging => logging.AddNLog());
        }
    }
}
