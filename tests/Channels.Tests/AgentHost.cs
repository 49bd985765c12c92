extern alias standin;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Privaro.Channels.Agent;
using Privaro.Channels.Agent.Middleware;
using Privaro.Channels.Agent.Network;

namespace Channels.Tests;

/// <summary>
/// The agent's host as Program builds it, with its settings pointed at a server on loopback, and a
/// logger provider that keeps what the agent logs.
/// </summary>
internal sealed class AgentHost : IDisposable
{
    public const string Secret = "0123456789abcdef0123456789abcdef-tests";
    /// <summary>
    /// SecretKey holds Secret protected with machine scope and Base64-encoded, which is the form
    /// the SecretKey setting takes.
    /// </summary>
    public static readonly string SecretKey = Convert.ToBase64String(standin::System.Security.Cryptography.ProtectedData.Protect(Encoding.ASCII.GetBytes(Secret), null, standin::System.Security.Cryptography.DataProtectionScope.LocalMachine));

    public readonly IHost Host;
    public readonly LogCapture Logs = new LogCapture();

    public AgentHost(string serverUrl, int reconnectDelay = 5000)
    {
        // These in-memory settings are added after Program's own configuration sources, so they
        // win for every key listed here.
        Host = Program.CreateHostBuilder(Array.Empty<string>())
            .ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["SseServerUrl"] = serverUrl,
                ["ResourcesServerUrl"] = serverUrl,
                ["RequestCacheLevel"] = "NoCacheNoStore",
                ["WebRequestTimeout"] = "10000",
                ["SseRequestTimeout"] = "120000",
                ["ReconnectDelay"] = reconnectDelay.ToString(),
                ["CompanyIdentifier"] = "Tests",
                ["SecretKey"] = SecretKey
            }))
            .ConfigureLogging(logging => logging.AddProvider(Logs))
            .Build();
        // The HttpLoggingProvider is resolved from the built container, so it can only be attached
        // after Build.
        Host.Services.GetRequiredService<ILoggerFactory>().AddProvider(Host.Services.GetRequiredService<HttpLoggingProvider>());
        Agent = Host.Services.GetRequiredService<ChannelsAgent>();
    }

    public ChannelsAgent Agent { get; }

    public T Get<T>() => Host.Services.GetRequiredService<T>();

    public void Dispose()
    {
        // The agent came from this host's container, so it is stopped before the host is disposed.
        Agent.Stop();
        // NetworkChange's events are process-wide: a disposed agent must stop listening.
        var networkEvents = Get<INetworkEvents>();
        var handler = Get<INetworkChangeHandler>();
        networkEvents.NetworkAddressChanged -= handler.NetworkAddressChanged;
        networkEvents.NetworkAvailabilityChanged -= handler.NetworkAvailabilityChanged;
        Host.Dispose();
    }

    /// <summary>
    /// Runs the agent and waits until it has taken the connection id of a new stream.
    /// </summary>
    public Task Start()
    {
        // ConnectionId is static and still holds whatever an earlier agent in this process
        // received, so the wait looks for a change from that value.
        var previous = Privaro.Channels.Agent.SSE.ConnectionInfo.ConnectionId;
        var run = Agent.RunAsync(Agent.Token);
        // run.IsCompleted ends the wait if RunAsync finishes without connecting. The returned task
        // then carries that outcome to the awaiting test.
        if (!WaitUntil(() => Privaro.Channels.Agent.SSE.ConnectionInfo.ConnectionId != previous || run.IsCompleted))
        {
            throw new TimeoutException("The agent did not connect");
        }
        return run;
    }

    /// <summary>
    /// Polls every 50 ms. A condition that is already true returns at once without sleeping. Gives
    /// false once more than the given milliseconds have passed.
    /// </summary>
    public static bool WaitUntil(Func<bool> condition, int milliseconds = 15000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > milliseconds)
            {
                return false;
            }
            Thread.Sleep(50);
        }
        return true;
    }

    /// <summary>
    /// Port 0 lets the OS pick a free port. The listener is stopped before the caller binds it, so
    /// another process could take the port in between.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

internal sealed class LogCapture : ILoggerProvider
{
    public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    /// <summary>
    /// Substring match over whole captured lines, which also include the level and category
    /// prefixes.
    /// </summary>
    public bool Contains(string text) => Lines.Any(line => line.Contains(text));

    public void Dispose()
    {
    }

    /// <summary>
    /// Enabled for every level and ignores scopes, so each log call becomes one line
    /// "level|category|message".
    /// </summary>
    private sealed class Logger(LogCapture owner, string category) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            => owner.Lines.Enqueue($"{logLevel}|{category}|{formatter(state, exception)}");
    }
}

/// <summary>
/// The stand-in server (stubs/ChannelsServer) on a free loopback port, with its own content folder.
/// </summary>
internal sealed class StandInServer : IDisposable
{
    private readonly Process process;
    public readonly string Content = TestEnvironment.NewFolder();
    public readonly string Url;

    public StandInServer()
    {
        Url = $"http://127.0.0.1:{AgentHost.FreePort()}";
        // The build configuration is the folder above the target-framework folder, e.g.
        // ".../bin/Debug/net10.0/" gives "Debug". The server is then loaded from the same
        // configuration's output.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent.Name;
        var dll = Path.Combine(TestEnvironment.RepositoryRoot, "stubs", "ChannelsServer", "bin", configuration, "net10.0", "ChannelsServer.dll");
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} --content \"{Content}\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        // Both redirected streams are read and discarded so the child cannot block on a full pipe.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var client = new HttpClient();
        // Exceptions such as a refused connection before the server listens count as not ready.
        // Gives up after 30 s.
        if (!AgentHost.WaitUntil(() =>
        {
            try { return client.GetAsync(Url + "/sse/health/ready").Result.IsSuccessStatusCode; }
            catch { return false; }
        }, 30000))
        {
            throw new InvalidOperationException("The stand-in server did not start");
        }
    }

    /// <summary>
    /// Writes a file into the server's content folder and gives its URL path.
    /// </summary>
    public string Publish(string path, byte[] content)
    {
        // Without TrimStart, Path.Combine would treat "/resources/x" as rooted and drop Content.
        var file = Path.Combine(Content, path.TrimStart('/'));
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllBytes(file, content);
        return path;
    }

    /// <summary>
    /// Each line of requests.log is parsed as a JSON object. Lines are selected by substring match
    /// on its Path property.
    /// </summary>
    public IEnumerable<JsonElement> Recorded(string pathPart) =>
        Requests.Select(r => JsonDocument.Parse(r).RootElement).Where(r => r.GetProperty("Path").GetString().Contains(pathPart));

    // Only whole lines: the server may be appending one while the log is read.
    public string[] Requests => File.Exists(Path.Combine(Content, "requests.log")) ? File.ReadAllText(Path.Combine(Content, "requests.log")).Split(Environment.NewLine).SkipLast(1).ToArray() : Array.Empty<string>();

    public void Send(string message)
    {
        using var client = new HttpClient();
        // A non-success answer throws here, so a message the server refused fails the test.
        client.PostAsync(Url + "/standin/send", new StringContent(message)).Result.EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree. A process that has already exited makes Kill
        // throw, which is ignored.
        try { process.Kill(true); } catch { }
        process.Dispose();
    }
}
