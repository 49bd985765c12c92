/*
 * Entry point: builds a generic host whose only configuration source is an optional JSON file,
 * with NLog as the logging backend. It adds the HTTP logging provider once the container exists,
 * then resolves the singleton agent and runs it with the agent's own token. Process exit and
 * Ctrl+C both call Stop on that agent through the shared static field. That field is null until
 * resolution, so an exit before then cancels nothing.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Extensions.Hosting;
using System.IO.Abstractions;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Agent.Core.Settings;
using Privaro.Channels.Agent.Extensions;
using Privaro.Channels.Agent.Middleware;
using Privaro.Channels.Tools.Helpers;
using Privaro.Channels.Tools.Provider;

namespace Privaro.Channels.Agent;

internal static class Program
{
    private static ChannelsAgent? channelsAgent;

    public static async Task Main(string[] args)
    {
        // Registered before the host is built; until the agent is resolved, OnProcessExit finds
        // the field null and does nothing.
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        // Ctrl+C ends the process without ProcessExit off Windows: stop the agent the same way.
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; OnProcessExit(sender, e); };

        var host = CreateHostBuilder(args).Build();

        // Add custom HttpProvider to the runtime
        var loggerFactory = host.Services.GetRequiredService<ILoggerFactory>();
        // Added after Build because the provider itself is resolved from the built container.
        loggerFactory.AddProvider(host.Services.GetRequiredService<HttpLoggingProvider>());

        // Keeps an existing instance if the field was already set.
        channelsAgent ??= host.Services.GetRequiredService<ChannelsAgent>();

        await channelsAgent.RunAsync(channelsAgent.Token);
    }

    internal static IHostBuilder CreateHostBuilder(string[] args)
    {
        return Host.CreateDefaultBuilder(args)
            .ConfigureServices((hostingContext, services) =>
            {
                services.AddDependencies(hostingContext.Configuration);
                services.AddSingleton<IFileSystem, FileSystem>();
                services.AddSingleton<ITimeProvider, Privaro.Channels.Tools.Provider.TimeProvider>();
                services.AddSingleton<IDateHelper, DateHelper>();
                services.AddSingleton<HttpLoggingProvider>();
                services.AddSingleton<ChannelsAgent>();
            })
            .ConfigureLogging((context, logging) => logging.ClearProviders())
            .ConfigureAppConfiguration((hostingContext, config) =>
            {
                // Drops the default sources, such as environment variables and command-line
                // arguments, so only the JSON file below feeds configuration.
                config.Sources.Clear();
                LogManager.Configuration.Variables["channelsPath"] = "Channels Agent";
                // The container does not exist yet at this stage, so the paths helper is built by
                // hand. A missing file is allowed, and edits are reloaded.
                config.AddJsonFile(new PathsHelper(new FileSystem(), new UserSettings()).AppSettingsPath(), optional: true, reloadOnChange: true);
            })
            .UseNLog();
    }

    private static void OnProcessExit(object? sender, EventArgs e)
    {
        if (channelsAgent != null)
        {
            channelsAgent.Stop();
        }
    }
}
