/*
 * Builds and uses one of two hosts. One restores backed-up profile settings and exits. The other
 * is the long-running service host that runs the watchdog and, when hosted by the service control
 * manager, listens for session changes. Both send logging through NLog only.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using NLog.Extensions.Hosting;
using System.IO.Abstractions;
using Privaro.Channels.Agent.Core.Extensions;
using Privaro.Channels.AgentService;
using Privaro.Channels.AgentService.UserProfile;

namespace Privaro.Channels.AgentService
{

  public static class Program
  {
    public static void Main(string[] args)
    {
      // A first argument containing restore-profile in any case, such as --Restore-Profile,
      // selects restoration; any other argument, or none, starts the service.
      if (args.Length != 0 && args[0].Contains("restore-profile", StringComparison.OrdinalIgnoreCase))
      {
        // This host is built but never run, so only its service container is used to resolve the
        // restorator.
        IHost host = CreateRestorationHostBuilder(args).Build();
        var restorator = host.Services.GetRequiredService<ICspRestorator>();
        restorator.RestoreAllProfiles();
      }
      else
      {
        CreateServiceHostBuilder(args).Build().Run();
      }
    }

    public static IHostBuilder CreateRestorationHostBuilder(string[] args)
    {
      return Host.CreateDefaultBuilder(args)
        .ConfigureAppConfiguration((hostingContext, config) =>
        {
          var hostingEnvironment = hostingContext.HostingEnvironment;
          // Sets the NLog variable channelsPath, which takes a separate name in the Development
          // environment.
          NLog.LogManager.Configuration.Variables["channelsPath"] =
            hostingEnvironment.IsDevelopment() ? "Channels Agent Dev" : "Channels Agent";
        })
        .ConfigureLogging((context, logging) =>
        {
          // Removes the default providers so that UseNLog leaves NLog as the only logging
          // provider.
          logging.ClearProviders();
        })
        .UseNLog()
        .ConfigureServices((services =>
        {
          _ = services.AddDependencies();
          _ = services.AddSingleton<IFileSystem, FileSystem>();
        }));
    }

    public static IHostBuilder CreateServiceHostBuilder(string[] args)
    {
      return Host.CreateDefaultBuilder(args)
        .ConfigureAppConfiguration((hostingContext, config) =>
        {
          var hostingEnvironment = hostingContext.HostingEnvironment;
          NLog.LogManager.Configuration.Variables["channelsPath"] =
            hostingEnvironment.IsDevelopment() ? "Channels Agent Dev" : "Channels Agent";
        })
        .UseWindowsService(options =>
        {
          options.ServiceName = "ChannelsAgentService";
        })
        .ConfigureLogging((context, logging) =>
        {
          logging.ClearProviders();
        })
        .UseNLog()
        .ConfigureServices((services) =>
        {
          _ = services.AddDependencies();
          _ = services.AddSingleton<IFileSystem, FileSystem>();
          // Registered after UseWindowsService, so EventsListener is the lifetime resolved for
          // IHostLifetime when running as a service; when started from a console, the default
          // lifetime remains.
          if (WindowsServiceHelpers.IsWindowsService())
            _ = services.AddSingleton<IHostLifetime, EventsListener>();
          _ = services.AddHostedService<ChannelsAgentService>();
        });
    }
  }
}
