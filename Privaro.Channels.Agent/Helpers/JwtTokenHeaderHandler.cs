/*
 * Stamps every outgoing request with the authorization header supplied by the SSE helper and with
 * the configured user agent, sent under both "User-Agent" and "Privaro-Agent". It then forwards
 * the request down the handler chain and, when a listener is set, records the response status code
 * on it.
 */
using NLog;
using System.Threading;
using System.Net.Http;
using System.Threading.Tasks;
using Privaro.Channels.Agent.Core.Settings;

namespace Privaro.Channels.Agent.Helpers;

public class JwtTokenHeaderHandler : DelegatingHandler
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    protected readonly ISseHelper sseHelper;
    private readonly IUserSettings userSettings;
    protected IHttpResponseListener listener;

    public JwtTokenHeaderHandler(IHttpResponseListener listener, IUserSettings userSettings, ISseHelper sseHelper)
    {
        this.listener = listener;
        this.userSettings = userSettings;
        this.sseHelper = sseHelper;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Creates a default inner handler on first use when none was assigned, so base.SendAsync
        // always has a handler to forward to.
        this.InnerHandler ??= new HttpClientHandler();
        request.Headers.Authorization = this.sseHelper.GetAuthenticationHeaderValue();
        request.Headers.Add("User-Agent", this.userSettings.UserAgent);
        request.Headers.Add("Privaro-Agent", this.userSettings.UserAgent);
        logger.Trace("Security token and user agent added");
        var response = await base.SendAsync(request, cancellationToken);
        // The listener is optional; a null listener only skips recording the status.
        if (this.listener is not null)
        {
            this.listener.HttpResponseStatusCode = response.StatusCode;
        }

        return response;
    }
}
