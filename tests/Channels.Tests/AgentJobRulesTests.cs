using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Abstractions;
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Privaro.Channels.Agent.Compat;
using Privaro.Channels.Agent.Configuration;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Agent.Core.Models;
using Privaro.Channels.Agent.Enums;
using Privaro.Channels.Agent.Helpers;
using Privaro.Channels.Agent.Network;
using Privaro.Channels.Agent.Provider;
using Privaro.Channels.Agent.SSE;
using Privaro.Channels.Agent.UserProfile;
using Privaro.Channels.Agent.Wrapper;
using Xunit;

namespace Channels.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel. These tests share the server and the static
/// ConnectionInfo.ConnectionId.
/// </summary>
[Collection("Agent")]
public class AgentJobRulesTests(StandInServerFixture fixture)
{
    private readonly StandInServer server = fixture.Server;

    [Fact]
    public void NotificationHelper_reads_the_url_and_the_message_from_toast_arguments()
    {
        using var agent = new AgentHost(server.Url);
        var helper = agent.Get<INotificationHelper>();

        // The url field is split on ';' only. So with "&url=" no url field is found and the result
        // is "", the same as for null.
        Assert.Equal("https://a.example/x", helper.GetUrlFromArgument("id=1;url=https://a.example/x;connectionId=c;{\"Id\":4}"));
        Assert.Equal("", helper.GetUrlFromArgument("id=1&url=https://a.example/x;connectionId=c"));
        Assert.Equal("", helper.GetUrlFromArgument(null));
        // A trailing JSON object is parsed as the Message. With none, the result is null.
        Assert.Equal(4, helper.GetMessageFromArgument("url=https://a.example/x;connectionId=c;{\"Id\":4,\"Content\":\"/c\"}").Id);
        Assert.Null(helper.GetMessageFromArgument("url=https://a.example/x;"));
    }

    [Fact]
    public async Task NotificationHelper_sends_no_ack_and_no_toast_when_an_image_cannot_be_written()
    {
        using var agent = new AgentHost(server.Url);
        var run = agent.Start();
        // Ids from 100000 up keep published files and recorded requests of different tests and
        // runs apart on the shared server.
        var id = Random.Shared.Next(100000, int.MaxValue);
        // This test expects the inline-placed image not to be written. SendToastAsync must then
        // log the error, write no toast file and post no delivery ack.
        server.Publish($"/resources/toasts/bad{id}", Encoding.UTF8.GetBytes(AgentJobsTests.ToastTemplate($"bad{id}", placement: "inline")));

        await agent.Get<INotificationHelper>().SendToastAsync(ConnectionInfo.ConnectionId.ToString(),
            new Message { Id = id, Content = $"/resources/toasts/bad{id}" });

        Assert.True(agent.Logs.Contains("Error while sending toast"));
        Assert.False(File.Exists(Path.Combine(TestEnvironment.StandInFolder, "Toasts", $"bad{id}.xml")));
        Assert.DoesNotContain(server.Recorded("/notifications-messages/ack"), r => r.GetProperty("Body").GetString().Contains($"\"Id\":{id}"));
        agent.Agent.Stop();
        await run;
    }

    [Fact]
    public async Task Criteria_values_are_posted_again_when_they_changed_or_the_cache_is_older_than_48_hours()
    {
        using var agent = new AgentHost(server.Url);
        var run = agent.Start();
        var cache = Path.Combine(agent.Get<IPathsHelper>().CacheFolderPath(), "CriteriaValues.json");
        var id = Random.Shared.Next(100000, int.MaxValue);
        server.Publish($"/resources/rules{id}/index", Encoding.UTF8.GetBytes($"[{id}]"));
        server.Publish($"/resources/rules{id}/{id}", Encoding.UTF8.GetBytes("\"same\""));
        var setUrl = $"/agent/{ConnectionInfo.ConnectionId}/setcriteriavalues";
        var helper = agent.Get<ICriteriaScriptHelper>();

        // Writes the cache, sends the values, waits for one more setcriteriavalues request, and
        // returns its body. Cache entry "0" holds the time the values were cached.
        async Task<string> PostedWithCache(string cached)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cache));
            File.WriteAllText(cache, cached);
            var before = server.Recorded(setUrl).Count();
            await helper.SendCriteriaValuesAsync(ConnectionInfo.ConnectionId.ToString(), $"/resources/rules{id}?companyIdentifier=tests");
            Assert.True(AgentHost.WaitUntil(() => server.Recorded(setUrl).Count() > before));
            return server.Recorded(setUrl).Last().GetProperty("Body").GetString();
        }

        // 47 h is inside the 48 h window and 49 h is outside it. The format matches the cache's
        // time entry.
        var fresh = DateTime.Now.AddHours(-47).ToString("yyyy-MM-dd HH:mm:ss");
        var old = DateTime.Now.AddHours(-49).ToString("yyyy-MM-dd HH:mm:ss");
        // Unchanged values with a fresh cache time post an empty list.
        Assert.Equal("[]", await PostedWithCache($"{{\"{id}\":[\"same\"],\"0\":[\"{fresh}\"]}}"));
        // The same values with a cache older than 48 h are posted again.
        Assert.Contains("same", await PostedWithCache($"{{\"{id}\":[\"same\"],\"0\":[\"{old}\"]}}"));
        // A changed value is posted even though the cache is fresh.
        Assert.Contains("same", await PostedWithCache($"{{\"{id}\":[\"other\"],\"0\":[\"{fresh}\"]}}"));
        // A cached key the index no longer lists also makes the values post again.
        Assert.Contains("same", await PostedWithCache($"{{\"{id}\":[\"same\"],\"{id + 1}\":[\"x\"],\"0\":[\"{fresh}\"]}}"));
        agent.Agent.Stop();
        await run;
    }

    /// <summary>
    /// Only SseServerUrl is set, and that is the server whose health is checked.
    /// </summary>
    private static NetworkStatus Status(string url) => new NetworkStatus(NullLogger<NetworkStatus>.Instance,
        new ChannelsConfiguration(Options.Create(new AppSettings { SseServerUrl = url }), NullLogger<ChannelsConfiguration>.Instance));

    [Fact]
    public async Task NetworkStatus_classifies_health_answers_and_transport_failures()
    {
        var port = AgentHost.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var contentType = "application/json";
        var status = 200;
        // The loop reads the captured status and contentType on each request, so the assignments
        // between the asserts change the next answer.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // Requests under "/slow" are never answered, so the client's 1 s timeout decides
                // the outcome.
                if (context.Request.Url.AbsolutePath == "/slow/sse/health/ready")
                {
                    continue;
                }
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.Close(Encoding.UTF8.GetBytes("{}"), false);
            }
        });
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(1) };
        var url = $"http://127.0.0.1:{port}";

        Assert.Equal(ConnectionStatus.Connected, await Status(url).GetConnectivityStatus(client, default));
        // A 200 answer with HTML instead of JSON is expected to count as a captive portal.
        contentType = "text/html";
        Assert.Equal(ConnectionStatus.CaptivePortal, await Status(url).GetConnectivityStatus(client, default));
        status = 403;
        Assert.Equal(ConnectionStatus.AuthError, await Status(url).GetConnectivityStatus(client, default));
        status = 503;
        Assert.Equal(ConnectionStatus.BackendUnhealthy, await Status(url).GetConnectivityStatus(client, default));
        Assert.Equal(ConnectionStatus.Timeout, await Status(url + "/slow").GetConnectivityStatus(client, default));
        // A fresh port from FreePort has no listener, so the connection is refused.
        Assert.Equal(ConnectionStatus.ConnectionRefused, await Status($"http://127.0.0.1:{AgentHost.FreePort()}").GetConnectivityStatus(client, default));
        // The ".invalid" top-level domain is reserved and never resolves.
        Assert.Equal(ConnectionStatus.DnsFailure, await Status("http://no-such-host.invalid").GetConnectivityStatus(client, default));
        // The token is already cancelled, so the result is Cancelled rather than Timeout.
        Assert.Equal(ConnectionStatus.Cancelled, await Status(url + "/slow").GetConnectivityStatus(client, new CancellationToken(true)));
    }

    /// <summary>
    /// Fixing the random value makes the backoff jitter deterministic, so exact windows can be
    /// asserted.
    /// </summary>
    private sealed class FixedRandom(double value) : IRandomWrapper
    {
        public double GetRandomDouble() => value;
    }

    /// <summary>
    /// Only ComputeBackoff is called on this instance. The other constructor arguments are null.
    /// </summary>
    private sealed class Backoff(double random) : NetworkChangeHandler(null, null, null, null, null, new FixedRandom(random), NullLogger<NetworkChangeHandler>.Instance)
    {
        public TimeSpan For(int attempt) => ComputeBackoff(attempt);
    }

    [Fact]
    public void DebounceDispatcher_survives_a_failing_action_and_runs_the_next()
    {
        var dispatcher = new DebounceDispatcher(NullLogger<DebounceDispatcher>.Instance);
        using var failed = new ManualResetEventSlim();
        using var ran = new ManualResetEventSlim();

        // The first action throws. The second, scheduled after it, must still run.
        dispatcher.Debounce(10, () => { failed.Set(); throw new InvalidOperationException("unreachable server"); });
        Assert.True(failed.Wait(5000));
        dispatcher.Debounce(200, () => { ran.Set(); return Task.CompletedTask; });

        Assert.True(ran.Wait(5000));
    }

    [Fact]
    public void Reconnect_backoff_windows_grow_then_stay_at_30_to_60_seconds()
    {
        // The random value picks a point in each attempt's window. Attempt 1 spans 0–2 s, attempt
        // 2 gives 3.5 s at 0.5, attempt 4 starts at 10 s, and from attempt 5 on the window is
        // 30–60 s.
        Assert.Equal(TimeSpan.Zero, new Backoff(0).For(1));
        Assert.Equal(TimeSpan.FromSeconds(2), new Backoff(1).For(1));
        Assert.Equal(TimeSpan.FromSeconds(3.5), new Backoff(0.5).For(2));
        Assert.Equal(TimeSpan.FromSeconds(10), new Backoff(0).For(4));
        Assert.Equal(TimeSpan.FromSeconds(30), new Backoff(0).For(5));
        Assert.Equal(TimeSpan.FromSeconds(60), new Backoff(1).For(12));
    }

    /// <summary>
    /// 400x100 scaled to 1920 wide is 480 high, with bars above and below. 100x400 scaled to 1080
    /// high is 270 wide, with bars at the sides. 16:9 fills the screen.
    /// </summary>
    [Theory]
    [InlineData(400, 100, 1920, 480)]
    [InlineData(100, 400, 270, 1080)]
    [InlineData(1920, 1080, 1920, 1080)]
    public void LockScreenImageSetter_letterboxes_to_the_screen_as_jpeg(int width, int height, int drawnWidth, int drawnHeight)
    {
        var source = Path.Combine(TestEnvironment.NewFolder(), "image.png");
        File.WriteAllBytes(source, AgentJobsTests.Png(width, height, Color.White));
        var setter = new LockScreenImageSetter(NullLogger<LockScreenImageSetter>.Instance, new FileSystem(),
            new ResizeBitmapWithBackgroundColor(NullLogger<ResizeBitmapWithBackgroundColor>.Instance, new FileSystem()));

        var resized = setter.ResizeImageWithBlackBars(source, 1920, 1080);

        // The returned name keeps ".png" although the content is JPEG.
        Assert.Equal(Path.Combine(Path.GetDirectoryName(source), "image_1920x1080.png"), resized);
        using var image = (Bitmap)Image.FromFile(resized);
        Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
        Assert.Equal(new Size(1920, 1080), image.Size);
        Assert.True(image.GetPixel(960, 540).GetBrightness() > 0.9);
        // The left edge is a black bar only when the drawn width is under 1920. The same rule
        // applies to the top edge for height.
        Assert.Equal(drawnWidth < 1920, image.GetPixel(5, 540).GetBrightness() < 0.1);
        Assert.Equal(drawnHeight < 1080, image.GetPixel(960, 5).GetBrightness() < 0.1);
        // A missing source gives "" instead of throwing.
        Assert.Equal("", setter.ResizeImageWithBlackBars(source + ".missing", 1920, 1080));
    }

    [Fact]
    public async Task UserProfileRestorator_restores_only_from_a_backup()
    {
        using var agent = new AgentHost(server.Url);
        var run = agent.Start();
        var restorator = agent.Get<IUserProfileRestorator>();
        var paths = agent.Get<IPathsHelper>();
        var desktop = (IDesktopWallpaper)new DesktopWallpaperClass();
        // Without a backup file, restoring must leave the current wallpaper in place.
        TestEnvironment.DeleteFile(paths.WallpaperBackupFilePath());
        desktop.SetWallpaper(desktop.GetMonitorDevicePathAt(0), "/current.png");

        Assert.False(restorator.HasWallpaperBackup());
        restorator.RestoreWallpaperConfig();
        Assert.Equal("/current.png", desktop.GetWallpaper(desktop.GetMonitorDevicePathAt(0)));

        Assert.True(restorator.SaveCurrentWallpaperConfig());
        Assert.True(restorator.HasWallpaperBackup());
        desktop.SetWallpaper(desktop.GetMonitorDevicePathAt(0), "/pushed.png");
        // Restoring brings back the saved wallpaper and deletes the backup.
        restorator.RestoreWallpaperConfig();
        Assert.Equal("/current.png", desktop.GetWallpaper(desktop.GetMonitorDevicePathAt(0)));
        Assert.False(restorator.HasWallpaperBackup());

        TestEnvironment.DeleteFile(paths.LockscreenBackupFilePath());
        Assert.False(restorator.HasLockscreenBackup());
        // A missing lock screen backup is logged and does not throw.
        await restorator.RestoreLockscreenConfigAsync();
        Assert.True(agent.Logs.Contains("No Lockscreen profile could be read from backup file"));
        agent.Agent.Stop();
        await run;
    }
}
