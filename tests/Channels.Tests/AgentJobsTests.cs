using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Privaro.Channels.Agent;
using Privaro.Channels.Agent.Compat;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Agent.SSE;
using Xunit;

namespace Channels.Tests;

[Collection("Agent")]
public class AgentJobsTests(StandInServerFixture fixture)
{
    private readonly StandInServer server = fixture.Server;
    private static readonly string Toasts = Path.Combine(TestEnvironment.StandInFolder, "Toasts");

    internal static byte[] Png(int width, int height, Color color)
    {
        using var bitmap = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(color);
        }
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    private static int NewId() => Random.Shared.Next(100000, int.MaxValue);

    /// <summary>
    /// The image source is a 4x2 red PNG in Base64. The agent is expected to write it into the
    /// images folder as "{id}_{placement}.png". "&amp;amp;" is XML escaping of '&amp;'.
    /// </summary>
    internal static string ToastTemplate(string id, string placement = "hero") =>
        $"<toast launch=\"url=https://intranet.example/news&amp;id={id}\"><visual><binding template=\"ToastGeneric\"><text>Hello</text>" +
        $"<image placement=\"{placement}\" src=\"{Convert.ToBase64String(Png(4, 2, Color.Red))}\" /></binding></visual></toast>";

    [Fact]
    public async Task A3_a_notification_is_built_acknowledged_and_shown()
    {
        using var agent = new AgentHost(server.Url);
        var run = agent.Start();
        var id = NewId();
        server.Publish($"/resources/toasts/t{id}", Encoding.UTF8.GetBytes(ToastTemplate($"t{id}")));

        server.Send($"{{\"MessageType\":3,\"Id\":{id},\"Content\":\"/resources/toasts/t{id}?lang=en\"}}");

        var toastFile = Path.Combine(Toasts, $"t{id}.xml");
        Assert.True(AgentHost.WaitUntil(() => File.Exists(toastFile)));
        var toast = System.Xml.Linq.XElement.Load(toastFile);
        // launch gains the domain and user names in lower case, followed by the message JSON.
        Assert.Contains($";domainName={Environment.UserDomainName.ToLower()};userName={Environment.UserName.ToLower()};{{\"MessageType\":3", toast.Attribute("launch").Value);
        Assert.Equal("reminder", toast.Attribute("scenario").Value);
        var image = toast.Descendants("image").Single().Attribute("src").Value;
        Assert.Equal(Path.Combine(agent.Get<IPathsHelper>().ImagesFolderPath(), $"t{id}_hero.png"), image);
        Assert.True(File.Exists(image));
        var action = toast.Descendants("action").Single();
        Assert.Equal("See more", action.Attribute("content").Value);
        // The button's arguments equal launch, so clicking it acts like clicking the toast.
        Assert.Equal(toast.Attribute("launch").Value, action.Attribute("arguments").Value);
        // The delivery ack and the toast launch carry the connection id the server sent.
        var connectionId = ConnectionInfo.ConnectionId.ToString();
        Assert.True(toast.Attribute("launch").Value.Contains($";connectionId={connectionId};") && server.Recorded("/notifications-messages/ack?type=0").Any(r => r.GetProperty("Body").GetString().Contains($"\"Id\":{id}") && r.GetProperty("Body").GetString().Contains(connectionId)));
        agent.Agent.Stop();
        await run;
    }

    [Fact]
    public async Task A4_a_toast_click_opens_its_url_and_posts_the_read_ack()
    {
        using var agent = new AgentHost(server.Url);
        var run = agent.Start();
        var id = NewId();
        // The url field runs up to the next ';', so "&id=t…" belongs to the url and must reach the
        // browser whole. HAS_READ_ACK asks for the read ack, type=1.
        var argument = $"url=https://intranet.example/read/{id}&id=t{id};connectionId={Guid.Empty};domainName=d;userName=u;" +
            $"{{\"MessageType\":3,\"Id\":{id},\"Content\":\"/resources/toasts/t{id}\",\"Options\":{{\"HAS_READ_ACK\":true}}}}";

        // A ".activate" file in the Toasts folder stands for the click. The agent is expected to
        // consume it and delete it.
        File.WriteAllText(Path.Combine(Toasts, $"click{id}.activate"), argument);

        var browserLog = Path.Combine(TestEnvironment.StandInFolder, "browser.log");
        Assert.True(AgentHost.WaitUntil(() => File.Exists(browserLog) && File.ReadAllText(browserLog).Contains($"https://intranet.example/read/{id}&id=t{id}")));
        Assert.True(AgentHost.WaitUntil(() => server.Recorded("/notifications-messages/ack?type=1").Any(r => r.GetProperty("Body").GetString().Contains($"\"Id\":{id}"))));
        Assert.False(File.Exists(Path.Combine(Toasts, $"click{id}.activate")));
        agent.Agent.Stop();
        await run;
    }

    [Fact]
    public async Task A5_an_alert_is_acknowledged_and_its_window_started_with_the_xml()
    {
        var install = TestEnvironment.NewFolder();
        var alertExe = Path.Combine(install, "Alert", "ChannelsAgentAlert.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(alertExe));
        // The script writes its arguments one per line into "args" in the install folder.
        File.WriteAllText(alertExe, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > \"{install}/args\"\n");
        File.SetUnixFileMode(alertExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // With the agent's key missing, the alert program is looked up relative to the working folder.
        File.WriteAllText(Path.Combine(TestEnvironment.StandInFolder, "registry.json"), "{}");
        Assert.Equal(Path.Combine("Alert", "ChannelsAgentAlert.exe"), new PathsHelper(new System.IO.Abstractions.FileSystem(), new Privaro.Channels.Agent.Core.Settings.UserSettings()).GetAgentAlertPath());
        // With InstallPath set, the alert program is looked for under the install folder.
        File.WriteAllText(Path.Combine(TestEnvironment.StandInFolder, "registry.json"),
            JsonSerializer.Serialize(new Dictionary<string, object> { [@"HKEY_LOCAL_MACHINE\Software\Privaro\Channels Agent"] = new { InstallPath = new { Kind = "String", Value = install } } }));
        using var agent = new AgentHost(server.Url);
        var run = agent.Start();
        var id = NewId();
        server.Publish($"/resources/alerts/a{id}.xml", File.ReadAllBytes(Path.Combine(TestEnvironment.RepositoryRoot, "examples", "ServerContent", "resources", "alerts", "text-alert.xml")));

        server.Send($"{{\"MessageType\":7,\"Id\":{id},\"Content\":\"/resources/alerts/a{id}.xml\",\"Options\":{{\"HAS_READ_ACK\":true}}}}");

        // Waits for both the program's launch and the read ack, since they may happen in either
        // order.
        Assert.True(AgentHost.WaitUntil(() => File.Exists(Path.Combine(install, "args")) && server.Recorded("/alerts-messages/ack?type=1").Any(r => r.GetProperty("Body").GetString().Contains($"\"Id\":{id}"))));
        var xml = Path.Combine(agent.Get<IPathsHelper>().XmlFolderPath(), $"a{id}.xml");
        Assert.Equal(new[] { "--xml", xml }, File.ReadAllLines(Path.Combine(install, "args")));
        Assert.True(File.Exists(xml));
        Assert.Contains(server.Recorded("/alerts-messages/ack?type=0"), r => r.GetProperty("Body").GetString().Contains($"\"Id\":{id}"));
        agent.Agent.Stop();
        await run;
    }

    [Fact]
    public async Task A6_a_wallpaper_is_backed_up_once_set_on_every_monitor_and_reset()
    {
        using var agent = new AgentHost(server.Url);
        var run = agent.Start();
        var paths = agent.Get<IPathsHelper>();
        // With no backup present, the first push must back up the wallpaper that is set right
        // before it.
        TestEnvironment.DeleteFile(paths.WallpaperBackupFilePath());
        var desktop = (IDesktopWallpaper)new DesktopWallpaperClass();
        desktop.SetWallpaper(desktop.GetMonitorDevicePathAt(0), "/previous/wallpaper.png");
        var id = NewId();
        server.Publish($"/resources/wallpapers/w{id}.png", Png(32, 16, Color.Blue));
        server.Publish($"/resources/wallpapers/x{id}.png", Png(32, 16, Color.Green));

        server.Send($"{{\"MessageType\":2,\"Id\":{id},\"Content\":\"/resources/wallpapers/w{id}.png\"}}");
        var image = Path.Combine(paths.ImagesFolderPath(), $"w{id}.png");
        // Waiting on monitor 1 checks that the image goes to every monitor, not just the first.
        Assert.True(AgentHost.WaitUntil(() => desktop.GetWallpaper(desktop.GetMonitorDevicePathAt(1)) == image));
        Assert.Equal(image, desktop.GetWallpaper(desktop.GetMonitorDevicePathAt(0)));
        // A second push must keep the first backup, so the wallpaper from before the first push is
        // still there.
        server.Send($"{{\"MessageType\":2,\"Id\":{id + 1},\"Content\":\"/resources/wallpapers/x{id}.png\"}}");
        Assert.True(AgentHost.WaitUntil(() => desktop.GetWallpaper(desktop.GetMonitorDevicePathAt(0)).EndsWith($"x{id}.png")));
        Assert.Contains("/previous/wallpaper.png", File.ReadAllText(paths.WallpaperBackupFilePath()));

        // RESET restores the backup on every monitor and deletes the backup file.
        server.Send($"{{\"MessageType\":2,\"Id\":{id + 2},\"Content\":\"RESET\"}}");
        Assert.True(AgentHost.WaitUntil(() => !File.Exists(paths.WallpaperBackupFilePath())));
        Assert.Equal("/previous/wallpaper.png", desktop.GetWallpaper(desktop.GetMonitorDevicePathAt(0)));
        Assert.Equal("/previous/wallpaper.png", desktop.GetWallpaper(desktop.GetMonitorDevicePathAt(1)));
        agent.Agent.Stop();
        await run;
    }

    /// <summary>
    /// Gives null while the folder is empty, and throws if it holds more than one file.
    /// </summary>
    private static string CurrentLockScreen() => Directory.GetFiles(Path.Combine(TestEnvironment.StandInFolder, "LockScreen")).SingleOrDefault();

    [Fact]
    public async Task A7_a_lock_screen_is_backed_up_letterboxed_set_and_reset()
    {
        var original = Path.Combine(TestEnvironment.NewFolder(), "original.png");
        File.WriteAllBytes(original, Png(16, 16, Color.Yellow));
        // The original is set before the agent starts, so the agent's backup must capture it byte
        // for byte.
        await Windows.System.UserProfile.LockScreen.SetImageFileAsync(await Windows.Storage.StorageFile.GetFileFromPathAsync(original));
        using var agent = new AgentHost(server.Url);
        var run = agent.Start();
        var paths = agent.Get<IPathsHelper>();
        TestEnvironment.DeleteFile(paths.LockscreenBackupFilePath());
        TestEnvironment.DeleteFile(paths.LockscreenBackupImagePath());
        var id = NewId();
        server.Publish($"/resources/lockscreens/l{id}.png", Png(40, 60, Color.Green));

        server.Send($"{{\"MessageType\":1,\"Id\":{id},\"Content\":\"/resources/lockscreens/l{id}.png\"}}");

        // Waits until the current image is the new, letterboxed file and not the small 16x16
        // original.
        Assert.True(AgentHost.WaitUntil(() => CurrentLockScreen()?.EndsWith(".png") == true && File.ReadAllBytes(CurrentLockScreen()).Length > 1000));
        using (var current = Image.FromFile(CurrentLockScreen()))
        {
            Assert.Equal(ImageFormat.Jpeg, current.RawFormat);
            Assert.Equal(new Size(1920, 1080), current.Size);
            var pixels = (Bitmap)current;
            // 40x60 scaled to 1080 high is 720 wide and centred, so x from 0 to 599 is a black
            // bar.
            Assert.True(pixels.GetPixel(10, 540).GetBrightness() < 0.05);
            Assert.True(pixels.GetPixel(960, 540).G > 100);
        }
        Assert.Equal(File.ReadAllBytes(original), File.ReadAllBytes(paths.LockscreenBackupImagePath()));
        Assert.True(File.Exists(paths.LockscreenBackupFilePath()));

        // The lower-case "reset" is expected to be accepted too.
        server.Send($"{{\"MessageType\":1,\"Id\":{id + 1},\"Content\":\"reset\"}}");
        Assert.True(AgentHost.WaitUntil(() => !File.Exists(paths.LockscreenBackupFilePath())));
        Assert.Equal(File.ReadAllBytes(original), File.ReadAllBytes(CurrentLockScreen()));
        agent.Agent.Stop();
        await run;
    }

    [Fact]
    public async Task A8_criteria_scripts_run_their_values_are_posted_cached_and_not_posted_again()
    {
        using var agent = new AgentHost(server.Url);
        var run = agent.Start();
        var cache = Path.Combine(agent.Get<IPathsHelper>().CacheFolderPath(), "CriteriaValues.json");
        TestEnvironment.DeleteFile(cache);
        var id = NewId();
        // The index lists two script ids. Each output line of a script becomes one value, so "1 +
        // 1\n\"two\"" gives ["2","two"].
        server.Publish($"/resources/criteria{id}/index", Encoding.UTF8.GetBytes($"[{id}, {id + 1}]"));
        server.Publish($"/resources/criteria{id}/{id}", Encoding.UTF8.GetBytes("\"blue\""));
        server.Publish($"/resources/criteria{id}/{id + 1}", Encoding.UTF8.GetBytes("1 + 1\n\"two\""));
        var setUrl = $"/agent/{ConnectionInfo.ConnectionId}/setcriteriavalues";

        server.Send($"{{\"MessageType\":4,\"Id\":1,\"Content\":\"/resources/criteria{id}?companyIdentifier=tests\"}}");
        // 60 s leaves room for running the scripts.
        Assert.True(AgentHost.WaitUntil(() => server.Recorded(setUrl).Any(r => r.GetProperty("Body").GetString().Contains($"{id}")), 60000));
        var posted = JsonDocument.Parse(server.Recorded(setUrl).Last().GetProperty("Body").GetString()).RootElement;
        Assert.Equal($"[{{\"Key\":{id},\"Value\":[\"blue\"]}},{{\"Key\":{id + 1},\"Value\":[\"2\",\"two\"]}}]", JsonSerializer.Serialize(posted));
        Assert.True(AgentHost.WaitUntil(() => File.Exists(cache) && File.ReadAllText(cache).Contains("\"two\"")));

        var before = server.Recorded(setUrl).Count();
        // The same values with a cache written moments ago must post an empty list.
        server.Send($"{{\"MessageType\":4,\"Id\":2,\"Content\":\"/resources/criteria{id}?companyIdentifier=tests\"}}");
        Assert.True(AgentHost.WaitUntil(() => server.Recorded(setUrl).Count() > before, 60000));
        Assert.Equal("[]", server.Recorded(setUrl).Last().GetProperty("Body").GetString());

        // A path with nothing published still leads to an ackcriteriavalues request.
        server.Send($"{{\"MessageType\":4,\"Id\":3,\"Content\":\"/resources/nothing{id}?companyIdentifier=tests\"}}");
        Assert.True(AgentHost.WaitUntil(() => server.Recorded($"/agent/{ConnectionInfo.ConnectionId}/ackcriteriavalues").Any()));
        agent.Agent.Stop();
        await run;
    }

    [Fact]
    public async Task A9_errors_go_to_the_server_or_a_daily_file_that_the_next_start_merges_and_posts()
    {
        var text = $"test error {NewId()}";
        // No server listens on this port, so errors must go to the daily file.
        using (var offline = new AgentHost($"http://127.0.0.1:{AgentHost.FreePort()}"))
        {
            var run = offline.Agent.RunAsync(offline.Agent.Token);
            // The agent must be running before the log folder is removed, so that only this test's
            // errors end up in it.
            Assert.True(AgentHost.WaitUntil(() => offline.Logs.Contains("Connecting ...")));
            var folder = offline.Get<IPathsHelper>().SaveLogsFolderPath();
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            var logger = offline.Get<ILogger<ChannelsAgent>>();
            logger.LogError(text);
            Assert.True(AgentHost.WaitUntil(() => Directory.Exists(folder) && Directory.GetFiles(folder, "log-*.csv").Any(f => File.ReadAllText(f).Contains(text))));
            logger.LogError(text);
            logger.LogError(text + " once");
            // The daily file is named by UTC date, e.g. "log-2024-01-31.csv".
            var file = Path.Combine(folder, $"log-{DateTime.UtcNow:yyyy-MM-dd}.csv");
            // Three lines in total: the text twice and the text with " once".
            Assert.True(AgentHost.WaitUntil(() => File.ReadAllLines(file).Count(l => l.Contains(text)) == 3));
            offline.Agent.Stop();
            await run;
        }

        using var online = new AgentHost(server.Url);
        var onlineRun = online.Start();
        Assert.True(AgentHost.WaitUntil(() => server.Recorded("/agent-logs").Any(r => r.GetProperty("Body").GetString().Contains(text))));
        var merged = server.Recorded("/agent-logs").Select(r => r.GetProperty("Body").GetString()).First(b => b.Contains(text));
        // The next start merges repeated messages into one "Error encountered 2 times" entry,
        // keeps distinct ones, and removes the folder once they are posted.
        Assert.Contains($"Error encountered 2 times: {text}", merged);
        Assert.Contains($"\"Message\":\"{text} once\"", merged);
        Assert.False(Directory.Exists(online.Get<IPathsHelper>().SaveLogsFolderPath()));

        // While online, an error is posted to the server directly.
        online.Get<ILogger<ChannelsAgent>>().LogCritical(text + " online");
        Assert.True(AgentHost.WaitUntil(() => server.Recorded("/agent-logs").Any(r => r.GetProperty("Body").GetString().Contains(text + " online"))));
        online.Agent.Stop();
        await onlineRun;
    }

    [Fact]
    public async Task A10_an_address_change_leads_to_a_health_check_and_a_reconnect()
    {
        using var agent = new AgentHost(server.Url);
        var run = agent.Start();
        var streams = server.Recorded("/sse/api/v2/sse").Count();
        // A random extra 127.x.y.z/8 address on lo raises an address change. Adding it needs the
        // rights to run "ip".
        var address = $"127.{Random.Shared.Next(1, 250)}.{Random.Shared.Next(1, 250)}.{Random.Shared.Next(2, 250)}/8";

        using (var ip = Process.Start("ip", $"addr add {address} dev lo"))
        {
            ip.WaitForExit();
            Assert.Equal(0, ip.ExitCode);
        }
        try
        {
            // The address change must lead to a health check and then to a new stream request.
            Assert.True(AgentHost.WaitUntil(() => agent.Logs.Contains("Connectivity result: Connected"), 30000));
            Assert.True(AgentHost.WaitUntil(() => server.Recorded("/sse/api/v2/sse").Count() > streams, 30000));
            Assert.True(agent.Logs.Contains("Asking for reconnection"));
        }
        finally
        {
            // The address is removed even when an assert fails, so it does not stay on lo.
            Process.Start("ip", $"addr del {address} dev lo").WaitForExit();
        }
        agent.Agent.Stop();
        await run;
    }
}
