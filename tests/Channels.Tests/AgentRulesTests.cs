using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Privaro.Channels.Agent.Configuration;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Agent.Core.Settings;
using Privaro.Channels.Agent.Helpers;
using Privaro.Channels.Agent.Jwt;
using Privaro.Channels.Agent.Operations;
using Privaro.Channels.Agent.Provider;
using Privaro.Channels.Business.Enums;
using Privaro.Channels.Tools.Provider;
using Xunit;

namespace Channels.Tests;

/// <summary>
/// Each test builds its own settings object, so the rules are checked one input at a time.
/// </summary>
public class AgentRulesTests
{
    private static ChannelsConfiguration Configuration(AppSettings settings) =>
        new ChannelsConfiguration(Options.Create(settings), NullLogger<ChannelsConfiguration>.Instance);

    [Fact]
    public void ChannelsConfiguration_url_defaults()
    {
        // The value "default_saas" and an empty resources URL both fall back to the hosted
        // endpoints.
        var saas = Configuration(new AppSettings { SseServerUrl = "default_saas", ResourcesServerUrl = "" });
        Assert.Equal("https://sse-server.example", saas.SseServerUrl);
        Assert.Equal("https://cdn.sse-server.example", saas.ResourcesServerUrl);

        // With a self-hosted SSE URL, a resources URL that is null, empty or the default marker in
        // any letter case takes the SSE URL instead of the hosted one.
        var own = Configuration(new AppSettings { SseServerUrl = "http://127.0.0.1:1", ResourcesServerUrl = null });
        Assert.Equal("http://127.0.0.1:1", own.SseServerUrl);
        Assert.Equal("http://127.0.0.1:1", own.ResourcesServerUrl);
        Assert.Equal("http://127.0.0.1:1", Configuration(new AppSettings { SseServerUrl = "http://127.0.0.1:1", ResourcesServerUrl = "" }).ResourcesServerUrl);
        Assert.Equal("http://127.0.0.1:1", Configuration(new AppSettings { SseServerUrl = "http://127.0.0.1:1", ResourcesServerUrl = "DEFAULT_SAAS" }).ResourcesServerUrl);

        // Each URL defaults on its own: an empty SSE URL takes the hosted value while an explicit
        // resources URL is kept.
        var split = Configuration(new AppSettings { SseServerUrl = "", ResourcesServerUrl = "http://127.0.0.1:2" });
        Assert.Equal("https://sse-server.example", split.SseServerUrl);
        Assert.Equal("http://127.0.0.1:2", split.ResourcesServerUrl);
    }

    [Fact]
    public void ChannelsConfiguration_sse_request_timeout_has_a_two_minute_floor()
    {
        // Timeouts are in milliseconds, and anything below 120000 (two minutes) is raised to it.
        // For example, 30000 becomes 120000 and 200000 is kept.
        Assert.Equal(120000, Configuration(new AppSettings { SseRequestTimeout = 30000 }).SseRequestTimeout);
        Assert.Equal(200000, Configuration(new AppSettings { SseRequestTimeout = 200000 }).SseRequestTimeout);
        // A cache level name that is not recognised falls back to Default.
        Assert.Equal(System.Net.Cache.RequestCacheLevel.Default, Configuration(new AppSettings { RequestCacheLevel = "nocache" }).RequestCacheLevel);
    }

    /// <summary>
    /// The clock can be moved by hand, so token expiry is tested without waiting.
    /// </summary>
    private sealed class FixedClock : ITimeProvider
    {
        public DateTime UtcNow { get; set; } = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public Task<DateTime> GetUtcNowAsync() => Task.FromResult(UtcNow);
    }

    [Fact]
    public void SseHelper_reuses_the_token_until_it_expires()
    {
        var clock = new FixedClock();
        var settings = new UserSettings { CompanyIdentifier = "c", DomainName = "d", UserName = "u", Version = "1", TimeZone = "Etc/UTC" };
        var helper = new SseHelper(NullLogger<SseHelper>.Instance,
            Configuration(new AppSettings { SecretKey = AgentHost.SecretKey }), settings,
            new SigningTool(new SecurityHelper(NullLogger<SecurityHelper>.Instance)), clock);

        var first = helper.GetAuthenticationHeaderValue();
        // The token's lifetime ends between 119 and 121 minutes after it is issued. Before that,
        // the very same header instance is returned.
        clock.UtcNow = clock.UtcNow.AddMinutes(119);
        Assert.Same(first, helper.GetAuthenticationHeaderValue());
        clock.UtcNow = clock.UtcNow.AddMinutes(2);
        var renewed = helper.GetAuthenticationHeaderValue();
        Assert.NotEqual(first.Parameter, renewed.Parameter);

        // With a blank time zone the header is not replaced, even a day past expiry. The last
        // header built is still returned.
        settings.TimeZone = " ";
        clock.UtcNow = clock.UtcNow.AddDays(1);
        Assert.Same(renewed, helper.GetAuthenticationHeaderValue());
    }

    [Fact]
    public void OperationFactory_maps_each_message_type_to_its_operation()
    {
        using var agent = new AgentHost("http://127.0.0.1:9");
        var factory = agent.Get<IOperationFactory>();

        Assert.IsType<NotificationOperation>(factory.GetOperation(MessageType.NOTIFICATION));
        Assert.IsType<AlertOperation>(factory.GetOperation(MessageType.ALERT));
        Assert.IsType<WallpaperOperation>(factory.GetOperation(MessageType.WALLPAPER));
        Assert.IsType<LockscreenOperation>(factory.GetOperation(MessageType.LOCKSCREEN));
        Assert.IsType<CriteriaScriptOperation>(factory.GetOperation(MessageType.CRITERIASCRIPT));
        Assert.IsType<ConnectionIdOperation>(factory.GetOperation(MessageType.CONNECTIONID));
        // PING has no operation, so the factory returns null for it.
        Assert.Null(factory.GetOperation(MessageType.PING));
    }
}
