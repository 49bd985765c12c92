using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.AgentService;
using Privaro.Channels.AgentService.UserProfile;
using Xunit;

namespace Channels.Tests;

/// <summary>
/// The project's PathsHelper with the machine-wide files (appsettings.json, the agent's install
/// path, the CSP backup) moved to a test folder.
/// </summary>
internal sealed class TestPaths(IPathsHelper paths, string folder) : IPathsHelper
{
    public string ProgramFilesFolderPath() => paths.ProgramFilesFolderPath();
    public string AgentExecutablePath() => Path.Combine(folder, "Agent", "ChannelsAgent.exe");
    public string ServiceExecutablePath() => paths.ServiceExecutablePath();
    public string AppSettingsPath() => Path.Combine(folder, "appsettings.json");
    public string ProgramDataFolderPath() => paths.ProgramDataFolderPath();
    public string ImagesFolderPath() => paths.ImagesFolderPath();
    public string XmlFolderPath() => paths.XmlFolderPath();
    public string SaveLogsFolderPath() => paths.SaveLogsFolderPath();
    public string GetFolder(string fileExtension) => paths.GetFolder(fileExtension);
    public string CacheFolderPath() => paths.CacheFolderPath();
    public string GetAgentAlertPath() => paths.GetAgentAlertPath();
    public string GetFileNameFromUri(string uri, string baseFileName) => paths.GetFileNameFromUri(uri, baseFileName);
    public string BackupFolderPath() => paths.BackupFolderPath();
    public string CspBackupFilePath() => Path.Combine(folder, "GlobalConfigBackup.ini");
    public string LockscreenBackupFilePath() => paths.LockscreenBackupFilePath();
    public string LockscreenBackupImagePath() => paths.LockscreenBackupImagePath();
    public string WallpaperBackupFilePath() => paths.WallpaperBackupFilePath();
    public bool AppSettingsFileExists() => File.Exists(AppSettingsPath());
}

/// <summary>
/// Tests in one xUnit collection run one after another, so agents from different tests never share
/// a session and registry.json is never written by two tests at once.
/// </summary>
[Collection("Agent")]
public class ServiceTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder for appsettings.json,
    /// the agent and the CSP backup.
    /// </summary>
    private readonly string folder = TestEnvironment.NewFolder();
    private readonly LogCapture logs = new LogCapture();

    /// <summary>
    /// This registration is added after the program's own, so it is the one IPathsHelper resolves
    /// to. ActivatorUtilities builds the real PathsHelper without resolving IPathsHelper again.
    /// Debug level keeps the debug messages the tests wait for.
    /// </summary>
    private IHost Build(IHostBuilder builder) => builder
        .ConfigureServices(services => services.AddSingleton<IPathsHelper>(provider =>
            new TestPaths(ActivatorUtilities.CreateInstance<PathsHelper>(provider), folder)))
        .ConfigureLogging(logging => logging.AddProvider(logs).SetMinimumLevel(LogLevel.Debug))
        .Build();

    /// <summary>
    /// Throws unless exactly one ChannelsAgentService is among the hosted services.
    /// </summary>
    private static ChannelsAgentService Service(IHost host) => host.Services.GetServices<IHostedService>().OfType<ChannelsAgentService>().Single();

    private void InstallAgent(string script)
    {
        var agent = Path.Combine(folder, "Agent", "ChannelsAgent");
        Directory.CreateDirectory(Path.GetDirectoryName(agent));
        File.WriteAllText(agent, "#!/bin/sh\n" + script + "\n");
        // Without the execute bit the service cannot launch the script. SetUnixFileMode throws on
        // Windows, so these tests need a Unix host.
        File.SetUnixFileMode(agent, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static Process[] Agents(IHost host, int session) =>
        host.Services.GetRequiredService<IProcessHelper>().GetSessionProcesses(session).Where(p => p.ProcessName == "ChannelsAgent").ToArray();

    [Fact]
    public async Task S1_S2_the_watchdog_starts_one_agent_per_session_and_stop_shuts_it_down_through_the_pipe()
    {
        // exec replaces the shell with the real agent, so one process remains and it is the one
        // that opens the pipe.
        InstallAgent($"exec \"{Path.Combine(AppContext.BaseDirectory, "ChannelsAgent")}\"");
        using var host = Build(Program.CreateServiceHostBuilder(Array.Empty<string>()));
        var service = Service(host);
        var sessions = host.Services.GetRequiredService<ISessionHelper>().GetActiveSessionsList();
        var session = sessions.Single().Id;

        service.Watchdog(sessions);
        Assert.True(AgentHost.WaitUntil(() => Agents(host, session).Length == 1), string.Join("\n", logs.Lines));
        var agent = Agents(host, session).Single();
        // A second pass must see the running agent and start nothing. The sleep gives a wrongly
        // started second agent time to show up.
        service.Watchdog(sessions);
        Thread.Sleep(500);
        Assert.Single(Agents(host, session));
        Assert.True(AgentHost.WaitUntil(() => logs.Contains($"Pipe for session {session} was registered")), string.Join("\n", logs.Lines));

        await service.StopAsync(CancellationToken.None);

        Assert.True(agent.WaitForExit(10000));
        Assert.True(logs.Contains($"SHUTDOWN message sent for session {session}"));
        Assert.True(logs.Contains($"Pipe for session {session} was closed and disposed"));
        // A clean pipe shutdown must never fall back to killing.
        Assert.False(logs.Contains("Killing Agent"));
    }

    [Fact]
    public async Task S2_an_agent_that_does_not_exit_is_killed()
    {
        // The script ignores INT and TERM and never opens the pipe, so stopping can only end it by
        // killing.
        InstallAgent("trap '' INT TERM\nwhile :; do sleep 1; done");
        using var host = Build(Program.CreateServiceHostBuilder(Array.Empty<string>()));
        var service = Service(host);
        var sessions = host.Services.GetRequiredService<ISessionHelper>().GetActiveSessionsList();
        service.Watchdog(sessions);
        Assert.True(AgentHost.WaitUntil(() => Agents(host, sessions[0].Id).Length == 1));
        var agent = Agents(host, sessions[0].Id).Single();

        await service.StopAsync(CancellationToken.None);

        Assert.True(agent.WaitForExit(5000));
        Assert.True(logs.Contains("An error occurred: killing every Agent"));
        Assert.True(logs.Contains($"Pipe for session {sessions[0].Id} was closed and disposed"));
    }

    [Fact]
    public async Task S1_agents_start_only_when_appsettings_exists_and_its_secret_key_decrypts()
    {
        InstallAgent($"exec \"{Path.Combine(AppContext.BaseDirectory, "ChannelsAgent")}\"");

        async Task<bool> Pass(string appsettings)
        {
            using var host = Build(Program.CreateServiceHostBuilder(Array.Empty<string>()));
            // Each pass starts from the state it was given, not from the previous pass's file.
            TestEnvironment.DeleteFile(Path.Combine(folder, "appsettings.json"));
            if (appsettings != null)
            {
                File.WriteAllText(Path.Combine(folder, "appsettings.json"), appsettings);
            }
            // Only this pass's messages are checked. The caller's asserts after Pass still see
            // them, because clearing happens at the start of the next pass.
            logs.Lines.Clear();
            var service = Service(host);
            await service.StartAsync(CancellationToken.None);
            // Waits for either outcome, because a pass that refuses to start agents never logs a
            // watchdog run.
            Assert.True(AgentHost.WaitUntil(() => logs.Contains("Time execution of watchdog") || logs.Contains("Agents will not be started")));
            var started = logs.Contains("Watchdog is running");
            // A started agent is stopped through its pipe once it has connected.
            Assert.True(!started || AgentHost.WaitUntil(() => logs.Contains("was registered")), string.Join("\n", logs.Lines));
            await service.StopAsync(CancellationToken.None);
            return started;
        }

        Assert.False(await Pass(null));
        Assert.True(logs.Contains("the appsettings.json file can't be found"));
        // A value that decryption rejects, as opposed to the empty key checked next.
        Assert.False(await Pass("{\"SecretKey\":\"bm12NPZke5UdG0ZrJX==\"}"));
        Assert.True(logs.Contains("Impossible to decrypt the secret key"));
        Assert.False(await Pass("{\"SecretKey\":\"\"}"));
        Assert.True(logs.Contains("Secret key to uncrypt is null or empty"));
        Assert.True(await Pass(JsonSerializer.Serialize(new { SecretKey = AgentHost.SecretKey })));
    }

    private const string CspKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\PersonalizationCSP";

    private bool Restore(string ini, object registry)
    {
        // Backup entries sit under a section named after the registry key. NULL marks a value to
        // delete.
        File.WriteAllText(Path.Combine(folder, "GlobalConfigBackup.ini"), $"[{CspKey}]\n{ini}\n");
        // The restorator reads and writes registry.json, keyed by key path. Each value carries its
        // Kind and Value.
        File.WriteAllText(Path.Combine(TestEnvironment.StandInFolder, "registry.json"), JsonSerializer.Serialize(new Dictionary<string, object> { [CspKey] = registry }));
        using var host = Build(Program.CreateRestorationHostBuilder(new[] { "restore-profile" }));
        return host.Services.GetRequiredService<ICspRestorator>().RestoreAllProfiles();
    }

    private static JsonElement Registry() =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(TestEnvironment.StandInFolder, "registry.json"))).RootElement.GetProperty(CspKey);

    [Fact]
    public void S4_restore_sets_backed_up_values_deletes_null_ones_and_removes_the_backup()
    {
        // LockScreenImageStatus is absent and set back; DesktopImageStatus is already deleted.
        Assert.True(Restore("LockScreenImagePath=/backup/lock.jpg\nLockScreenImageStatus=1\nDesktopImagePath=NULL\nDesktopImageStatus=NULL", new
        {
            LockScreenImagePath = new { Kind = "String", Value = "/pushed/lock.jpg" },
            DesktopImagePath = new { Kind = "String", Value = "/pushed/desk.jpg" }
        }));

        var values = Registry();
        Assert.Equal("/backup/lock.jpg", values.GetProperty("LockScreenImagePath").GetProperty("Value").GetString());
        Assert.Equal(1, values.GetProperty("LockScreenImageStatus").GetProperty("Value").GetInt32());
        Assert.False(values.TryGetProperty("DesktopImagePath", out _));
        Assert.False(values.TryGetProperty("DesktopImageStatus", out _));
        Assert.False(File.Exists(Path.Combine(folder, "GlobalConfigBackup.ini")));
    }

    [Fact]
    public void S4_a_failed_restore_keeps_the_backup()
    {
        // A status that does not parse makes the restore fail. The backup must survive and the
        // registry must stay as pushed.
        Assert.False(Restore("LockScreenImageStatus=unknown", new { LockScreenImagePath = new { Kind = "String", Value = "/pushed/lock.jpg" } }));

        Assert.True(File.Exists(Path.Combine(folder, "GlobalConfigBackup.ini")));
        Assert.Equal("/pushed/lock.jpg", Registry().GetProperty("LockScreenImagePath").GetProperty("Value").GetString());
    }
}
